namespace GraspServiceApplication.Layouts.GraspServiceApplication {

    public partial class TermStoreExportDialog {

        protected global::System.Web.UI.WebControls.DropDownList ts_dialog_termstore_name;

        protected global::System.Web.UI.WebControls.DropDownList ts_dialog_group_name;

        protected global::System.Web.UI.WebControls.DropDownList ts_dialog_termset_name;

        protected global::System.Web.UI.WebControls.DropDownList ts_dialog_format;

        protected global::System.Web.UI.WebControls.TextBox ts_dialog_uriprefix;

        protected global::System.Web.UI.WebControls.Label error_label;

        protected global::System.Web.UI.WebControls.Button ts_dialog_export_submitbutton;
    }
}
