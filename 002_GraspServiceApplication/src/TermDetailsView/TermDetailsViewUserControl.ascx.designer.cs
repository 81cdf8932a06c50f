namespace GraspServiceApplication.TermDetailsView
{
    public partial class TermDetailsViewUserControl
    {
        protected global::System.Web.UI.WebControls.Label tdv_error_label;
        protected global::System.Web.UI.WebControls.DropDownList tdv_language_selector;
        protected global::System.Web.UI.WebControls.Label tdv_termstore_label_content;
        protected global::System.Web.UI.WebControls.Label tdv_group_label_content;
        protected global::System.Web.UI.WebControls.Label tdv_termset_label_content;
        protected global::System.Web.UI.WebControls.Label tdv_term__prefered_label;
        protected global::System.Web.UI.WebControls.TextBox tdv_term__prefered_content;
        protected global::System.Web.UI.WebControls.Label tdv_alternative_labels_label;
        protected global::System.Web.UI.WebControls.ListBox tdv_alternative_labels_content;
        protected global::System.Web.UI.WebControls.Label tdv_description_label;
        protected global::System.Web.UI.WebControls.TextBox tdv_description_content;
        protected global::System.Web.UI.WebControls.Label tdv_parents_label;
        protected global::System.Web.UI.WebControls.Label tdv_children_label;
        protected global::System.Web.UI.WebControls.ListBox tdv_parents_content;
        protected global::System.Web.UI.WebControls.ListBox tdv_children_content;
        protected global::System.Web.UI.WebControls.Label tdv_custom_properties_label;
        protected global::System.Web.UI.WebControls.Table tdv_custom_properties_content;
    }
}
