using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Grasp.ServiceLibrary.QueryDecorators;
using Newtonsoft.Json;
using VDS.RDF;
using VDS.RDF.Query;

namespace Grasp.ServiceLibrary.QueryPrinters
{
    /// <summary>
    /// <para>Renders a SPARQL result set as HTML, and keeps the registry of the printers by ID
    /// that the SPARQL web part's tool pane lists. getQueryPrinter hands out a new printer each
    /// time, so a caller may set its options, variables and decorator for one rendering.</para>
    ///
    /// <para>Options: the tool pane's options text, one option a line, "Key=Value" (split at the
    /// first "="; key and value trimmed; a line without "=" is the flag Key=true; empty lines and
    /// lines starting with "#" are skipped; a later line wins). Keys are matched ignoring case.
    /// Each printer's comment names the keys it reads.</para>
    ///
    /// <para>Variables: hidden variables are not shown; a mapped variable is shown under its
    /// mapping; a value of a variable to send is a link
    /// <c>&lt;a href="#" class="grasp_qp_send" data-grasp-variable="name" data-grasp-value="value"&gt;</c>,
    /// name being the variable's send name (the variable itself when that is empty). The web
    /// part's script answers a click on such a link by writing "name;value" into its part's hidden
    /// field sparql_webpart_send_data and posting the page back. Charts and maps keep one hidden
    /// such link a row (id: the chart's element id + "_send_" + row) and click it when a row is
    /// selected. Every value is HTML-encoded.</para>
    /// </summary>
    public abstract class GraspQueryPrinter
    {
        private static readonly List<GraspQueryPrinter> registry = new List<GraspQueryPrinter>();

        private string options = "";
        private Dictionary<string, string> commandOptions = parseOptions("");
        private Dictionary<string, string> variableMappings = new Dictionary<string, string>();
        private Dictionary<string, string> variablesToSend = new Dictionary<string, string>();
        private List<string> variablesToHide = new List<string>();
        private GraspQueryDecorator decorator;
        private readonly List<string> errorMessages = new List<string>();

        /// <summary>Registers the printer under its ID, in place of one registered before under it.</summary>
        public static void addQueryPrinter(GraspQueryPrinter printer)
        {
            lock (registry)
            {
                int index = registry.FindIndex(p => p.ID == printer.ID);
                if (index < 0) registry.Add(printer);
                else registry[index] = printer;
            }
        }

        /// <summary>A new printer of the type registered under the ID; "table" when the ID is empty.</summary>
        public static GraspQueryPrinter getQueryPrinter(string id)
        {
            if (string.IsNullOrEmpty(id)) id = "table";
            GraspQueryPrinter registered;
            lock (registry)
            {
                registered = registry.FirstOrDefault(p => p.ID == id);
            }
            if (registered == null) throw new ArgumentException("There is no query printer with the id '" + id + "'.");
            return (GraspQueryPrinter)Activator.CreateInstance(registered.GetType());
        }

        /// <summary>The function's answers for the registered printers, in the order of registration, joined.</summary>
        public static string foreachQueryPrinter(Func<GraspQueryPrinter, string> f)
        {
            List<GraspQueryPrinter> printers;
            lock (registry)
            {
                printers = registry.ToList();
            }
            StringBuilder html = new StringBuilder();
            foreach (GraspQueryPrinter printer in printers)
            {
                html.Append(f(printer));
            }
            return html.ToString();
        }

        public abstract string ID { get; }
        public abstract string Name { get; }
        public virtual string HelpURL { get { return ""; } }
        public virtual bool HasAdditionalOptions { get { return false; } }

        /// <summary>Scripts the rendered HTML needs: a path below the web root, or "ext:" and an absolute URL.</summary>
        public virtual IEnumerable<string> ScriptURIs { get { return new string[0]; } }

        /// <summary>Style sheets the rendered HTML needs, as paths below the site.</summary>
        public virtual IEnumerable<string> CSSURIs { get { return new string[0]; } }

        public string Options
        {
            get { return options; }
            set
            {
                options = value ?? "";
                commandOptions = parseOptions(options);
            }
        }

        public Dictionary<string, string> CommandOptions { get { return commandOptions; } }

        public Dictionary<string, string> VariableMappings
        {
            get { return variableMappings; }
            set { variableMappings = value ?? new Dictionary<string, string>(); }
        }

        public Dictionary<string, string> VariablesToSend
        {
            get { return variablesToSend; }
            set { variablesToSend = value ?? new Dictionary<string, string>(); }
        }

        public List<string> VariablesToHide
        {
            get { return variablesToHide; }
            set { variablesToHide = value ?? new List<string>(); }
        }

        public GraspQueryDecorator Decorator
        {
            get { return decorator; }
            set { decorator = value; }
        }

        /// <summary>What went wrong in the renderings since the last reset, as plain text.</summary>
        public List<string> ErrorMessages { get { return errorMessages; } }

        public void resetErrorMessages()
        {
            errorMessages.Clear();
        }

        public string getHTML(SparqlResultSet results)
        {
            return render(results, -1, -1, -1);
        }

        /// <summary>The HTML of the first maxRows rows.</summary>
        public string getHTML(SparqlResultSet results, int maxRows)
        {
            return render(results, maxRows, -1, -1);
        }

        /// <summary>The HTML for a part of the given size in pixels (-1: unknown).</summary>
        public string getHTML(SparqlResultSet results, int width, int height)
        {
            return render(results, -1, width, height);
        }

        private string render(SparqlResultSet results, int maxRows, int width, int height)
        {
            if (results == null)
            {
                error("There is no result to show.");
                return "";
            }
            if (results.ResultsType == SparqlResultsType.Boolean)
            {
                return "<span class=\"grasp_qp_boolean\">" + (results.Result ? "true" : "false") + "</span>";
            }
            List<ISparqlResult> rows = maxRows >= 0 ? results.Results.Take(maxRows).ToList() : results.Results.ToList();
            List<string> variables = results.Variables.Union(rows.SelectMany(r => r.Variables))
                .Where(v => !variablesToHide.Contains(v) && !variablesToHide.Contains("?" + v)).ToList();
            return print(variables, rows, width, height);
        }

        /// <summary>The HTML of the rows, showing the (not hidden) variables; width and height in pixels, -1 when unknown.</summary>
        protected abstract string print(List<string> variables, List<ISparqlResult> rows, int width, int height);

        private static Dictionary<string, string> parseOptions(string text)
        {
            Dictionary<string, string> parsed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int equals = line.IndexOf('=');
                if (equals < 0) parsed[line] = "true";
                else parsed[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
            }
            return parsed;
        }

        protected void error(string message)
        {
            if (!errorMessages.Contains(message)) errorMessages.Add(message);
        }

        protected string option(string key, string fallback)
        {
            string value;
            return commandOptions.TryGetValue(key, out value) && value != "" ? value : fallback;
        }

        /// <summary>The variable the option names (with or without "?"), else the fallback; null, with an error, when it is not among the variables.</summary>
        protected string variableOption(string key, List<string> variables, string fallback)
        {
            string variable = option(key, null);
            if (variable == null) return fallback;
            variable = variable.TrimStart('?');
            if (variables.Contains(variable)) return variable;
            error("Option " + key + ": the result shows no variable ?" + variable + ".");
            return null;
        }

        /// <summary>The name the variable is shown under.</summary>
        protected string label(string variable)
        {
            string mapped;
            return variableMappings.TryGetValue(variable, out mapped) && !string.IsNullOrEmpty(mapped) ? mapped : variable;
        }

        protected static INode valueOf(ISparqlResult row, string variable)
        {
            INode value;
            return row.TryGetValue(variable, out value) ? value : null;
        }

        /// <summary>The value as text: a literal's lexical form, an IRI, or a blank node's label; "" for none.</summary>
        protected static string textOf(INode value)
        {
            if (value == null) return "";
            if (value is ILiteralNode) return ((ILiteralNode)value).Value;
            if (value is IUriNode) return ((IUriNode)value).Uri.AbsoluteUri;
            if (value is IBlankNode) return "_:" + ((IBlankNode)value).InternalID;
            return value.ToString();
        }

        protected static string encode(string text)
        {
            return WebUtility.HtmlEncode(text ?? "");
        }

        /// <summary>JSON that is safe inside a script element (no "&lt;", "&gt;", "&amp;" or quotes left raw).</summary>
        protected static string json(object value)
        {
            return JsonConvert.SerializeObject(value, new JsonSerializerSettings { StringEscapeHandling = StringEscapeHandling.EscapeHtml });
        }

        /// <summary>The HTML of one value: the decorator's, a send link, a link for a web IRI, or the encoded text.</summary>
        protected string cell(string variable, INode value)
        {
            if (decorator != null && decorator.decorates(variable)) return decorator.decorate(variable, value);
            if (value == null) return "";
            if (variablesToSend.ContainsKey(variable)) return sendLink(variable, value, null);
            string text = encode(textOf(value));
            if (value is IUriNode && (((IUriNode)value).Uri.Scheme == "http" || ((IUriNode)value).Uri.Scheme == "https"))
            {
                return "<a href=\"" + text + "\" target=\"_blank\">" + text + "</a>";
            }
            return text;
        }

        /// <summary>The first variable to send, among all of the rows' variables, hidden or not; null when there is none.</summary>
        protected string firstVariableToSend(List<ISparqlResult> rows)
        {
            return rows.SelectMany(r => r.Variables).Distinct().FirstOrDefault(v => variablesToSend.ContainsKey(v));
        }

        /// <summary>The link whose click sends the value under the variable's send name; id may be null.</summary>
        protected string sendLink(string variable, INode value, string id)
        {
            string name = variablesToSend.ContainsKey(variable) && !string.IsNullOrEmpty(variablesToSend[variable]) ? variablesToSend[variable] : variable;
            string text = encode(textOf(value));
            return "<a href=\"#\" class=\"grasp_qp_send\"" + (id == null ? "" : " id=\"" + id + "\"")
                + " data-grasp-variable=\"" + encode(name) + "\" data-grasp-value=\"" + text + "\">" + text + "</a>";
        }

        /// <summary>A CSS size: the given pixels, else the fallback.</summary>
        protected static string size(int pixels, string fallback)
        {
            return pixels > 0 ? pixels + "px" : fallback;
        }
    }
}
