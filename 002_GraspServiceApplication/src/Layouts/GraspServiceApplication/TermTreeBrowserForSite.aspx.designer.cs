namespace GraspServiceApplication.Layouts.GraspServiceApplication
{
    public partial class TermTreeBrowserForSite
    {
        protected global::Microsoft.SharePoint.WebPartPages.WebPartZone CenterLeftColumn;

        protected global::GraspServiceApplication.TermTreeView.TermTreeView TermTreeViewUserControl;

        protected global::Microsoft.SharePoint.WebPartPages.WebPartZone CenterRightColumn;

        protected global::GraspServiceApplication.TermDetailsView.TermDetailsView TermDetailsView;
    }
}
