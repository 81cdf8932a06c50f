namespace GraspServiceApplication.Layouts.GraspServiceApplication
{
    public partial class TermStoreImportDialogFromFile
    {
        protected global::System.Web.UI.WebControls.Label Label4;

        protected global::System.Web.UI.WebControls.FileUpload FileUpload;

        protected global::System.Web.UI.WebControls.Label Label3;

        protected global::System.Web.UI.WebControls.DropDownList ts_dialog_termstore_name;

        protected global::System.Web.UI.WebControls.Label Label2;

        protected global::System.Web.UI.WebControls.DropDownList ts_dialog_termstore_group;

        protected global::System.Web.UI.WebControls.CheckBox ts_dialog_ignoreconstraints;

        protected global::System.Web.UI.WebControls.CheckBox ts_dialog_moveTerms;

        protected global::System.Web.UI.WebControls.CheckBox ts_dialog_deleteObsoleteTerms;

        protected global::System.Web.UI.WebControls.CheckBox ts_dialog_deleteManuallyCreatedTerms;

        protected global::System.Web.UI.WebControls.CheckBox ts_dialog_deleteObsoleteLabels;

        protected global::System.Web.UI.WebControls.HiddenField TermstoreId;

        protected global::System.Web.UI.WebControls.HiddenField GroupId;

        protected global::System.Web.UI.WebControls.Button UploadButton;

        protected global::System.Web.UI.WebControls.Label Message;
    }
}
