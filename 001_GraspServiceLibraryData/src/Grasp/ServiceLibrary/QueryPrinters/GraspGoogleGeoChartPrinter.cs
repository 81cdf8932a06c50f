using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using VDS.RDF.Query;

namespace Grasp.ServiceLibrary.QueryPrinters
{
    /// <summary>
    /// The result as a Google geo chart: a region (country, continent, ISO 3166 code) a row,
    /// coloured by its number. Options Region (default the first shown variable) and Value
    /// (default the second; without one the regions are only marked), Title and Options.
    /// </summary>
    public class GraspGoogleGeoChartPrinter : GraspGoogleChartPrinter
    {
        public override string ID { get { return "geochart"; } }
        public override string Name { get { return "Google Geo Chart"; } }
        protected override string ChartType { get { return "GeoChart"; } }
        protected override string Package { get { return "geochart"; } }

        protected override string print(List<string> variables, List<ISparqlResult> rows, int width, int height)
        {
            string region = variableOption("Region", variables, variables.FirstOrDefault());
            string value = variableOption("Value", variables, variables.Where(v => v != region).FirstOrDefault());
            if (region == null)
            {
                error(Name + " needs a variable of regions.");
                return "";
            }
            List<object> columns = new List<object> { column("string", region) };
            if (value != null) columns.Add(column("number", value));
            List<object[]> data = rows.Select(r => value == null
                ? new object[] { textOf(valueOf(r, region)) }
                : new object[] { textOf(valueOf(r, region)), number(r, value) }).ToList();
            return chart(columns, data, rows, new JObject(), width, height);
        }
    }
}
