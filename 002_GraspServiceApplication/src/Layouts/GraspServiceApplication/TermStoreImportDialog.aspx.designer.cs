namespace GraspServiceApplication.Layouts.GraspServiceApplication {

    public partial class TermStoreImportDialog {

        protected global::System.Web.UI.WebControls.Label error_label;

        protected global::System.Web.UI.WebControls.Label Label3;

        protected global::System.Web.UI.WebControls.DropDownList ts_dialog_termstore_name;

        protected global::System.Web.UI.WebControls.Label Label2;

        protected global::System.Web.UI.WebControls.DropDownList ts_dialog_termstore_group;

        protected global::System.Web.UI.WebControls.Label Label1;

        protected global::System.Web.UI.WebControls.TextBox ts_dialog_group_name;

        protected global::System.Web.UI.WebControls.CheckBox ts_dialog_ignoreconstraints;

        protected global::System.Web.UI.WebControls.CheckBox ts_dialog_moveTerms;

        protected global::System.Web.UI.WebControls.CheckBox ts_dialog_deleteObsoleteTerms;

        protected global::System.Web.UI.WebControls.CheckBox ts_dialog_deleteManuallyCreatedTerms;

        protected global::System.Web.UI.WebControls.CheckBox ts_dialog_deleteObsoleteLabels;

        protected global::System.Web.UI.WebControls.HiddenField FileSize;

        protected global::System.Web.UI.WebControls.Button ts_dialog_import_submitbutton;
    }
}
