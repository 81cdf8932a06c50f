using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VDS.RDF.Query;

namespace Grasp.ServiceLibrary.QueryPrinters
{
    /// <summary>
    /// <para>The result as a Google chart: an element and a script that loads Google's chart loader
    /// (when the page has not) and draws the chart into the element in the browser.</para>
    /// <para>Options: Label (the variable of the categories, default the first shown variable),
    /// Values (the variables of the numbers, comma-separated, default the other shown variables),
    /// Title, and Options (a JSON object of Google's configuration options for the chart, on one
    /// line, laid over the printer's). Selecting a row sends its value of the first variable to
    /// send.</para>
    /// </summary>
    public abstract class GraspGoogleChartPrinter : GraspQueryPrinter
    {
        public const string LOADER = "https://www.gstatic.com/charts/loader.js";

        public override bool HasAdditionalOptions { get { return true; } }
        public override IEnumerable<string> ScriptURIs { get { return new[] { "ext:" + LOADER }; } }
        public override string HelpURL { get { return "https://developers.google.com/chart/interactive/docs/gallery/" + ChartType.ToLowerInvariant(); } }

        /// <summary>The class of google.visualization that draws the chart.</summary>
        protected abstract string ChartType { get; }

        protected virtual string Package { get { return "corechart"; } }

        /// <summary>Whether the categories are numbers too (scatter charts).</summary>
        protected virtual bool NumericLabel { get { return false; } }

        protected virtual int MaxValues { get { return int.MaxValue; } }

        protected override string print(List<string> variables, List<ISparqlResult> rows, int width, int height)
        {
            string labelVariable = variableOption("Label", variables, variables.FirstOrDefault());
            List<string> valueVariables = option("Values", null) == null
                ? variables.Where(v => v != labelVariable).ToList()
                : option("Values", "").Split(',').Select(v => variableOption("Values", variables, v.Trim().TrimStart('?'))).ToList();
            valueVariables = valueVariables.Take(MaxValues).ToList();
            if (labelVariable == null || valueVariables.Count == 0 || valueVariables.Contains(null))
            {
                error(Name + " needs a variable of labels and one of numbers.");
                return "";
            }
            List<object> columns = new List<object> { column(NumericLabel ? "number" : "string", labelVariable) };
            columns.AddRange(valueVariables.Select(v => column("number", v)));
            List<object[]> data = rows.Select(r => new[] { NumericLabel ? number(r, labelVariable) : textOf(valueOf(r, labelVariable)) }
                .Concat(valueVariables.Select(v => number(r, v))).ToArray()).ToList();
            return chart(columns, data, rows, new JObject(), width, height);
        }

        protected object column(string type, string variable)
        {
            return new { type = type, label = label(variable) };
        }

        /// <summary>The row's value of the variable as a number; null, with an error, when it is none.</summary>
        protected object number(ISparqlResult row, string variable)
        {
            string text = textOf(valueOf(row, variable));
            double value;
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return value;
            if (text != "") error("?" + variable + ": '" + text + "' is not a number.");
            return null;
        }

        /// <summary>The element, the hidden send links and the script drawing the data.</summary>
        protected string chart(List<object> columns, List<object[]> data, List<ISparqlResult> rows, JObject loadSettings, int width, int height)
        {
            string id = "grasp_qp_" + System.Guid.NewGuid().ToString("N");
            loadSettings["packages"] = new JArray(Package);
            StringBuilder html = new StringBuilder();
            html.Append("<div id=\"").Append(id).Append("\" class=\"grasp_qp_chart\" style=\"width: ").Append(size(width, "100%"))
                .Append("; height: ").Append(size(height, "400px")).Append(";\"></div>");
            string send = firstVariableToSend(rows);
            if (send != null)
            {
                html.Append("<div style=\"display: none;\">");
                for (int i = 0; i < rows.Count; i++)
                {
                    if (valueOf(rows[i], send) != null) html.Append(sendLink(send, valueOf(rows[i], send), id + "_send_" + i));
                }
                html.Append("</div>");
            }
            html.Append("<script type=\"text/javascript\">(function () {\n")
                .Append("var id = ").Append(json(id)).Append(", columns = ").Append(json(columns)).Append(", rows = ").Append(json(data))
                .Append(", options = ").Append(json(chartOptions())).Append(", settings = ").Append(json(loadSettings)).Append(";\n")
                .Append("function draw() {\n")
                .Append("  var data = new google.visualization.DataTable();\n")
                .Append("  for (var i = 0; i < columns.length; i++) data.addColumn(columns[i].type, columns[i].label);\n")
                .Append("  data.addRows(rows);\n")
                .Append("  var chart = new google.visualization.").Append(ChartType).Append("(document.getElementById(id));\n")
                .Append("  google.visualization.events.addListener(chart, 'select', function () {\n")
                .Append("    var selection = chart.getSelection();\n")
                .Append("    var link = selection.length > 0 && selection[0].row != null ? document.getElementById(id + '_send_' + selection[0].row) : null;\n")
                .Append("    if (link) link.click();\n")
                .Append("  });\n")
                .Append("  chart.draw(data, options);\n")
                .Append("}\n")
                .Append("function load() { google.charts.load('current', settings); google.charts.setOnLoadCallback(draw); }\n")
                .Append("if (window.google && google.charts) { load(); } else {\n")
                .Append("  var script = document.createElement('script'); script.src = ").Append(json(LOADER)).Append("; script.onload = load;\n")
                .Append("  document.getElementsByTagName('head')[0].appendChild(script);\n")
                .Append("}\n")
                .Append("})();</script>");
            return html.ToString();
        }

        /// <summary>The chart's configuration: the printer's defaults, the title, then the Options option.</summary>
        protected virtual JObject chartOptions()
        {
            JObject options = new JObject();
            if (option("Title", null) != null) options["title"] = option("Title", null);
            string given = option("Options", null);
            if (given == null) return options;
            try
            {
                options.Merge(JObject.Parse(given));
            }
            catch (JsonException e)
            {
                error("Option Options is not a JSON object: " + e.Message);
            }
            return options;
        }
    }
}
