namespace GraspServiceApplication.Layouts.GraspServiceApplication
{
    public partial class TermStoreParentOrChildSelectDialog
    {
        protected global::System.Web.UI.WebControls.Label tdv_termstore_label_content;

        protected global::System.Web.UI.WebControls.Label tdv_group_label_content;

        protected global::System.Web.UI.WebControls.Label tdv_termset_label_content;

        protected global::System.Web.UI.WebControls.HiddenField tss_termstoreguid;

        protected global::System.Web.UI.WebControls.HiddenField tss_selectedtermset;

        protected global::System.Web.UI.WebControls.HiddenField tss_selectedterm;

        protected global::System.Web.UI.WebControls.ListBox tss_basket;

        protected global::System.Web.UI.WebControls.Button tss_dialog_ok_button;

        protected global::System.Web.UI.WebControls.Button tss_dialog_cancel_button;
    }
}
