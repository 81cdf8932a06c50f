using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;

namespace GraspTests
{
    /// <summary>
    /// The started web host (./grasp start) as a browser sees it: pages fetched and their forms
    /// posted back; the test works on the host's farm.
    /// </summary>
    public static class WebHost
    {
        public static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };

        /// <summary>Opens the host's farm in this process.</summary>
        public static SPSite Farm()
        {
            Environment.SetEnvironmentVariable("GRASP_FARM_FILE", Environment.GetEnvironmentVariable("GRASP_HOST_FARM_FILE") ?? Path.Combine(Shell.Root, ".run/farm.json"));
            return new SPSite(TestFarm.PortalUrl);
        }

        public static string Get(string url)
        {
            HttpResponseMessage response = Client.GetAsync(url).Result;
            string html = response.Content.ReadAsStringAsync().Result;
            if (!response.IsSuccessStatusCode) throw new HttpRequestException((int)response.StatusCode + ": " + html);
            return html;
        }

        /// <summary>The form's hidden fields and the given fields (and files), posted back by the button
        /// (none: by a script, with the fields __EVENTTARGET and __EVENTARGUMENT).</summary>
        public static HttpResponseMessage PostBack(string url, string html, string button, Dictionary<string, string> fields, string fileField = null, string file = null)
        {
            MultipartFormDataContent form = new MultipartFormDataContent();
            foreach (Match m in Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
            {
                if (!fields.ContainsKey(m.Groups[1].Value)) form.Add(new StringContent(System.Net.WebUtility.HtmlDecode(m.Groups[2].Value)), m.Groups[1].Value);
            }
            foreach (KeyValuePair<string, string> field in fields) form.Add(new StringContent(field.Value), field.Key);
            if (button != null) form.Add(new StringContent("x"), Name(html, button));
            if (file != null) form.Add(new ByteArrayContent(File.ReadAllBytes(file)), Name(html, fileField), Path.GetFileName(file));
            return Client.PostAsync(url, form).Result;
        }

        /// <summary>The form name of the control whose id ends with the given id.</summary>
        public static string Name(string html, string id)
        {
            return Regex.Match(html, "name=\"([^\"]*\\$" + id + ")\"").Groups[1].Value;
        }
    }
}
