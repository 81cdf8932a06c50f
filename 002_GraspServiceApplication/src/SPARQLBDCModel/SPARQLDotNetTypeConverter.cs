extern alias rdf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using rdf::VDS.RDF;
using rdf::VDS.RDF.Query;

namespace GraspServiceApplication.SPARQLBDCModel
{
    /// <summary>
    /// Converts one result row into a SPARQLBDCEntity by matching column names against a mapping
    /// string given once at construction.
    /// </summary>
    class SPARQLDotNetTypeConverter
    {

        /// <summary>
        /// Simple string to type map
        /// </summary>
        private Dictionary<string, SPARQLBDCEntity.Types> variableToTypeMapping;
        
        /// <summary>
        /// Maps SparqlVariable to SPARQLBDCEntity class field name. Necessary because SPARQLBDCEntity
        /// has 9 different fields for each type (see the Types enum)
        /// </summary>
        private Dictionary<string, string> variableToFieldMapping;
        /// <summary>
        /// Parses strings like Title=Text,Year=Number, with entries separated by commas
        /// </summary>
        /// <param name="variableMappings"></param>
        public SPARQLDotNetTypeConverter(String variableMappings)
        {
            
            // Each name gets the next free slot of its type. For
            // "Title=Text,Year=Number,Label=Text" Title maps to Text1, Year to Number1 and Label
            // to Text2, so mapping order decides slot numbers.
            variableToTypeMapping = new Dictionary<string, SPARQLBDCEntity.Types>();
            variableToFieldMapping = new Dictionary<string, string>();
            Dictionary<String, int> numberTracker = new Dictionary<string,int>();
            variableToTypeMapping = new Dictionary<string, SPARQLBDCEntity.Types>();
            // Empty entries from doubled or trailing commas are dropped. An entry with no equals
            // sign gives an index of -1, and Substring then throws.
            string[] varMaps = variableMappings.Split(
               new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string entry in varMaps)
            {
                //Get index of equals sign in current string.
                int index = entry.IndexOf("=");
                // Names and type words are trimmed, so "Title = Text" maps the same as
                // "Title=Text".
                String variableName = entry.Substring(0, index).Trim();
                String type = entry.Substring(index + 1).Trim();

                //Add it to map
                variableToTypeMapping.Add( variableName,  SPARQLBDCEntity.getType(type));
                // The counter is keyed by the raw type text, not the enum. The slot name is built
                // from that text, so it must match a property name such as Text or URL exactly,
                // including case.
                if (!numberTracker.ContainsKey(type))
                {
                    numberTracker[type] = 0;
                }
                // Pre-increment makes numbering start at 1, matching the slot properties Boolean1
                // through URL9. A tenth name of one type would produce a slot name the entity does
                // not have.
                int typeNum = ++numberTracker[type];
                variableToFieldMapping.Add(variableName, type + typeNum);


            }

        }

        /// <summary>
        /// Creates a bdcEntity instance from a SPARQLResult and its corresponding
        /// map. Throws exceptions if convertType fails
        /// </summary>
        /// <param name="row"></param>
        public  SPARQLBDCEntity convertTypes(SparqlResult row)
        {
            //Create instance
            SPARQLBDCEntity bdcInstance = new SPARQLBDCEntity();
            string content = "";
            
            //Convert each variable if in the map
            foreach (String variableName in row.Variables)
            {
                // Columns not named in the mapping are skipped, and so are mapped names absent
                // from this row, leaving their slots at default values.
                if (variableToTypeMapping.ContainsKey(variableName))
                {
                    // A column that is in the row's variables but unbound for this row yields a
                    // null node, which converts to null.
                    Object val = convertType(row[variableName], variableToTypeMapping[variableName]);
                    // Slots are set by name through reflection. A null result for a value-type
                    // slot such as Integer1 or Boolean1 is left to the default binder, which may
                    // throw; this is the exception the summary refers to.
                    bdcInstance.GetType().InvokeMember(variableToFieldMapping[variableName],
                                                  System.Reflection.BindingFlags.SetProperty|System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
                                                  Type.DefaultBinder,
                                                  bdcInstance, new object[] { val });
                    // Builds the identifier that ReadItem later parses. Pipes inside values become
                    // "%7C" so that "|" stays the only separator, and a null value is written as
                    // an empty string.
                    content+="|"+variableToFieldMapping[variableName]+"="+(val == null ? "" : val.ToString()).Replace("|", "%7C");
                }
                
            }

            // Strips the leading "|" added before the first pair. A row with no mapped columns
            // gives an empty identifier.
            bdcInstance.SparqlResultContent = content.Length > 0 ? content.Substring(1) : content;
            return bdcInstance;
        }


        /// <summary>
        ///  Calls operation for conversion corresponding to the conversion type.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private Object convertType(INode value, SPARQLBDCEntity.Types type)
        {
            // Order matters: URI and literal nodes are tested first, and every other node is cast
            // to IBlankNode, which throws for any other node kind. An unbound column is null.
            if (value == null)
            {
                return null;
            }
            else if (value is IUriNode)
            {
                return convertUriNode((IUriNode) value, type);
            }
            else if (value is ILiteralNode)
            {
                return convertLiteral((ILiteralNode)value, type);
            }
            else
            {
                //Anything that's not a URINode or LiteralNode is a blank node.
                return convertBlankNode((IBlankNode)value, type);
            }
        }

        /// <summary>
        /// URI nodes only convert to Text, Note or URL; everything else gives null
        /// </summary>
        /// <param name="value"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private Object convertUriNode(IUriNode value, SPARQLBDCEntity.Types type)
        {

            // A URI is returned as its absolute form for string slots only. Typed slots get null
            // because a URI has no numeric, boolean or date reading.
            switch (type)
            {
                case  SPARQLBDCEntity.Types.Boolean:
                case  SPARQLBDCEntity.Types.DateTime:
                case  SPARQLBDCEntity.Types.Integer:
                case  SPARQLBDCEntity.Types.Number:
                    return null;
                case  SPARQLBDCEntity.Types.Note:
                case  SPARQLBDCEntity.Types.Text:
                case  SPARQLBDCEntity.Types.URL:
                    return value.Uri.AbsoluteUri;
                default:
                    return null;
            }
        }
        /// <summary>
        /// Is given a literal. Determines the type of the literal is and pass
        /// column information to the proper conversion operation.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private Object convertLiteral(ILiteralNode value, SPARQLBDCEntity.Types type)
        {
           
            // Each target type has its own converter. Types.ERROR, from an unknown mapping word,
            // falls to the default and yields null.
            switch (type)
            {
                 case  SPARQLBDCEntity.Types.Boolean:
                     return convertToBoolean(value);
                 case  SPARQLBDCEntity.Types.DateTime:
                     return convertToDateTime(value);
                 case  SPARQLBDCEntity.Types.Integer:
                     return convertToInteger(value);
                 case  SPARQLBDCEntity.Types.Note:
                     return convertToNote(value);
                 case  SPARQLBDCEntity.Types.Number:
                     return convertToNumber(value);
                 case  SPARQLBDCEntity.Types.Text:
                     return convertToText(value);
                 case  SPARQLBDCEntity.Types.URL:
                     return convertToURL(value);
                default:
                     return null;
            }
        }

        /// <summary>
        /// Get the data type of the value, returns string as default
        /// </summary>
        /// <param name="literal"></param>
        /// <returns></returns>
        private static String getLiteralDataType(ILiteralNode literal)
        {
            // A literal with no datatype is treated as xsd:string, which no typed converter
            // accepts, so untyped literals give null for Boolean, DateTime, Integer, Number and
            // URL.
            if (literal.DataType != null)
            {
                return literal.DataType.AbsoluteUri;
            }
            else
            {
                //Default
                return "http://www.w3.org/2001/XMLSchema#string";
            }
        }

        /// <summary>
        /// Converts ILiteralNode to boolean.
        /// </summary>
        /// <param name="value">
        /// An INode representing a SPARQL Result to convert.
        /// </param>
        /// <returns>boolean object.</returns>
        public static Object convertToBoolean(ILiteralNode value)
        {
            String literalType = getLiteralDataType(value);
            
            // Only literals typed xsd:boolean are parsed: "1" and "0", and what Boolean.Parse
            // accepts ("True" and "False" in any case); anything else gives null.
            if (literalType.Equals("http://www.w3.org/2001/XMLSchema#boolean"))
            {
                try {
                    return value.Value == "1" || (value.Value != "0" && Boolean.Parse(value.Value));
                } catch{
                    return null;
                }
            }
            return null;
        }
        /// <summary>
        /// Converts ILiteralNode to DateTime.
        /// </summary>
        /// <param name="value">
        /// An INode representing a SPARQL Result to convert.
        /// </param>
        /// <returns>DateTime.</returns>
        public static Object convertToDateTime(ILiteralNode value)
        {
            String literalType = getLiteralDataType(value);
            // Parsing uses the server's current culture and treats text with no offset as local
            // time, so the result can differ between machines.
            if (literalType.Equals("http://www.w3.org/2001/XMLSchema#dateTime"))
            {
                try {
                // Null is returned on a bad value, and a DateTime slot cannot take null.
                return DateTime.Parse(value.Value, CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal);
                } catch{
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Converts ILiteralNode to Integer.
        /// </summary>
        /// <param name="value">
        /// An INode representing a SPARQL Result to convert.
        /// </param>
        /// <returns>Integer.</returns>
        public static Object convertToInteger(ILiteralNode value)
        {
            String literalType = getLiteralDataType(value);
            
            // Every integer subtype listed here is accepted, but Int32.Parse only covers
            // -2147483648 to 2147483647. A larger xsd:long or unsignedLong overflows and is
            // caught, giving null.
            if (literalType.Equals("http://www.w3.org/2001/XMLSchema#integer") || 
                literalType.Equals("http://www.w3.org/2001/XMLSchema#nonPositiveInteger") ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#negativeInteger")    ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#long")               ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#int")                ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#short")              ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#byte")               ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#nonNegativeInteger") ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#unsignedByte")       ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#unsignedInt")        || 
                literalType.Equals("http://www.w3.org/2001/XMLSchema#unsignedLong")       || 
                literalType.Equals("http://www.w3.org/2001/XMLSchema#unsignedShort")      ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#positiveInteger")      ) 
            {
                try {
                    return Int32.Parse(value.Value);
                } catch {
                    return null;
                }
            }
            return null;
        }

        /// <summary>
        /// Converts ILiteralNode to Note.
        /// </summary>
        /// <param name="value">
        /// An INode representing a SPARQL Result to convert.
        /// </param>
        /// <returns>Note.</returns>
        public static String convertToNote(ILiteralNode value)
        {
            // The lexical form is returned unchanged, newlines included, unlike Text.
            return value.Value;
        }
        /// <summary>
        /// Converts ILiteralNode to a Number
        /// </summary>
        /// <param name="value">
        /// An INode representing a SPARQL Result to convert.
        /// </param>
        /// <returns>Number.</returns>
        public static Object convertToNumber(ILiteralNode value)
        {
            String literalType = getLiteralDataType(value);
            // Integer subtypes plus decimal, float and double are accepted, and every value is
            // widened to Double.
            if (
                literalType.Equals("http://www.w3.org/2001/XMLSchema#integer") ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#nonPositiveInteger") ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#negativeInteger") ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#long") ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#int") ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#short") ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#byte") ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#nonNegativeInteger") ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#unsignedByte") ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#unsignedInt") ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#unsignedLong") ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#unsignedShort") ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#positiveInteger") ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#decimal") ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#float") ||
                literalType.Equals("http://www.w3.org/2001/XMLSchema#double"))
            {
                try
                {
                    // The lexical form's point is the decimal point, whatever the current culture.
                    // Values SPARQL writes as "INF" or "NaN" may fail; failures give null.
                    return Double.Parse(value.Value, CultureInfo.InvariantCulture);
                }
                catch
                {
                    return null;
                }
            }
            return null;
        }
        /// <summary>
        /// Converts ILiteralNode to Text.
        /// </summary>
        /// <param name="value">
        /// An INode representing a SPARQL Result to convert.
        /// </param>
        /// <returns>Text</returns>
        public static String convertToText(ILiteralNode value)
        {
            // Newlines become spaces, but carriage returns are kept.
            return value.Value.Replace('\n', ' ');
        }

        /// <summary>
        /// Converts ILiteralNode to URL.
        /// </summary>
        /// <param name="value">
        /// An INode representing a SPARQL Result to convert.
        /// </param>
        /// <returns>A string containing the URL.</returns>
        public static String convertToURL(ILiteralNode value)
        {

            String literalType = getLiteralDataType(value);
            // Only xsd:anyURI literals count as URLs. A plain string that looks like a link gives
            // null.
            if (literalType.Equals("http://www.w3.org/2001/XMLSchema#anyURI"))
            {
                return value.Value;
            }
            else
            {
                return null;
            }
        }
        

        /// <summary>
        /// "Converts" blank node to something.
        /// BlankNode doesn't map directly to anything
        /// so figure out what type we need it to map to
        /// and breakdown the results from there.
        /// BlankNodes only convert to Text or Note.
        /// For everything else, null is returned.
        /// </summary>
        /// <param name="value">
        /// An INode representing a SPARQL Result to convert.
        /// </param>
        /// <returns>String representing the blank node value.</returns>
        private String convertBlankNode(IBlankNode value, SPARQLBDCEntity.Types type)
        {
            
            // Unlike URI nodes, blank nodes give null for URL slots too. For Text and Note the
            // blank node's internal id is returned.
            switch (type)
            {
                case  SPARQLBDCEntity.Types.Boolean:
                case  SPARQLBDCEntity.Types.DateTime:
                case  SPARQLBDCEntity.Types.Integer:
                case  SPARQLBDCEntity.Types.Number:
                case  SPARQLBDCEntity.Types.URL:
                    return null;
                case  SPARQLBDCEntity.Types.Note:
                case  SPARQLBDCEntity.Types.Text:
                    return value.InternalID;
                default:
                    return null;
            }
        }

    }
}
