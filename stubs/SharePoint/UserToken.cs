// Stand-in for SharePoint 2010's user tokens (Microsoft.SharePoint): here every caller has the
// farm account's rights, so a site opened with a token is the site (see README).
namespace Microsoft.SharePoint
{
    public class SPUserToken
    {
        private SPUserToken() { }

        public static SPUserToken SystemAccount { get { return new SPUserToken(); } }
    }

    public partial class SPSite
    {
        public SPSite(string requestUrl, SPUserToken userToken) : this(requestUrl) { }
    }
}
