using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using VDS.RDF.Query;

namespace Grasp.ServiceLibrary.QueryPrinters
{
    /// <summary>
    /// The result as markers on a Google map (Google's map chart, which needs a Maps API key).
    /// Options: MapsApiKey; Latitude and Longitude (default the shown variables named lat or
    /// latitude and long, lng, lon or longitude), else Address (a place's name or address, default
    /// the first shown variable); Description (the marker's text, default the first other shown
    /// variable); Options (Google's map options as JSON).
    /// </summary>
    public class GraspGoogleMapsPrinter : GraspGoogleChartPrinter
    {
        public override string ID { get { return "maps"; } }
        public override string Name { get { return "Google Maps"; } }
        protected override string ChartType { get { return "Map"; } }
        protected override string Package { get { return "map"; } }

        protected override string print(List<string> variables, List<ISparqlResult> rows, int width, int height)
        {
            string latitude = variableOption("Latitude", variables, named(variables, "lat", "latitude"));
            string longitude = variableOption("Longitude", variables, named(variables, "long", "lng", "lon", "longitude"));
            bool byCoordinates = latitude != null && longitude != null && option("Address", null) == null;
            string address = byCoordinates ? null : variableOption("Address", variables, variables.FirstOrDefault());
            List<string> location = byCoordinates ? new List<string> { latitude, longitude } : new List<string> { address };
            if (location.Contains(null))
            {
                error(Name + " needs a variable of addresses, or one of latitudes and one of longitudes.");
                return "";
            }
            string description = variableOption("Description", variables, variables.FirstOrDefault(v => !location.Contains(v)));
            List<object> columns = byCoordinates
                ? new List<object> { column("number", latitude), column("number", longitude) }
                : new List<object> { column("string", address) };
            if (description != null) columns.Add(column("string", description));
            List<object[]> data = rows.Select(r => (byCoordinates
                    ? new[] { number(r, latitude), number(r, longitude) }
                    : new object[] { textOf(valueOf(r, address)) })
                .Concat(description == null ? new object[0] : new object[] { textOf(valueOf(r, description)) }).ToArray()).ToList();
            JObject settings = new JObject();
            if (option("MapsApiKey", null) == null) error(Name + " needs a Google Maps API key: set MapsApiKey=<key> in the options.");
            else settings["mapsApiKey"] = option("MapsApiKey", null);
            return chart(columns, data, rows, settings, width, height);
        }

        protected override JObject chartOptions()
        {
            JObject options = new JObject { { "showTooltip", true }, { "showInfoWindow", true } };
            options.Merge(base.chartOptions());
            return options;
        }

        private static string named(List<string> variables, params string[] names)
        {
            return variables.FirstOrDefault(v => names.Contains(v.ToLowerInvariant()));
        }
    }
}
