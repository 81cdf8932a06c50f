/*
 * Turns the rows of a SPARQL query into flat entity objects and rebuilds such an entity later from
 * a single identifier string. ReadList sends the query to an endpoint, and
 * SPARQLDotNetTypeConverter maps each row's variables onto numbered typed slots such as Text1 or
 * Number2. It also records the filled slots as "Slot=value" pairs joined by '|' in
 * SparqlResultContent. ReadItem takes that string as its id, splits it back into slot names and
 * values, parses each value by the slot's type prefix and sets the slots by name through
 * reflection. Both directions rely on the same naming rule: a type name followed by a per-type
 * counter from 1 to 9.
 */
extern alias rdf;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;

using Grasp.ServiceLibrary.Tools;
using Grasp.ServiceLibrary.Drivers;
using rdf::VDS.RDF.Query;
using rdf::VDS.RDF;
using rdf::VDS.RDF.Writing;
using rdf::VDS.RDF.Storage;

namespace GraspServiceApplication.SPARQLBDCModel
{
    /// <summary>
    /// Holds nine slots for each of seven value types, all reached by name through reflection with
    /// SetProperty, so the public property names, not the private fields, must match "Type" plus a
    /// number. The converter numbers slots per type in the order the mapping lists them:
    /// "Title=Text,Year=Number,Abstract=Text" puts Title in Text1, Year in Number1 and Abstract in
    /// Text2. A mapping can therefore name at most nine variables of one type, because there is no
    /// Text10.
    /// </summary>
    public class SPARQLBDCEntity
    {
        /// <summary>
        /// Always included field
        /// </summary>
        public string SparqlResultContent;

        #region auto-generated fields

        //Reason we flip between CamlCase and proper case regarding properties and fields is that the database in SharePoint
        //only parses fields, never properties (it uses the runtime library which seems to ignore properties).
       
        
           private Boolean _Boolean1;
           /// <summary>
           /// Boolean slots get a value only from literals typed xsd:boolean. When the converter or
           /// ReadItem passes null, reflection sets the type's default, false, so an unbound or
           /// unparsable value can't be told apart from a real false.
           /// </summary>
           public Boolean Boolean1
           {
             get
             {
               return _Boolean1;
             }
             set
             {
               _Boolean1 = value;
             }
           }
        
        
           private DateTime _DateTime1;
           /// <summary>
           /// A null passed for a DateTime slot leaves DateTime.MinValue, the default of the value
           /// type. The value is parsed with the current culture and taken as local time when the
           /// text carries no zone.
           /// </summary>
           public DateTime DateTime1
           {
             get
             {
               return _DateTime1;
             }
             set
             {
               _DateTime1 = value;
             }
           }
        
        
           private int _Integer1;
           /// <summary>
           /// Integer slots take Int32 values, so a literal of an integer type must fit in about
           /// plus or minus 2.1 billion to be parsed. A null passed here gives 0.
           /// </summary>
           public int Integer1
           {
             get
             {
               return _Integer1;
             }
             set
             {
               _Integer1 = value;
             }
           }
        
        
           private String _Note1;
           /// <summary>
           /// Note slots keep the literal's text exactly, line breaks included, unlike Text slots.
           /// A blank node mapped to Note gets its internal identifier.
           /// </summary>
           public String Note1
           {
             get
             {
               return _Note1;
             }
             set
             {
               _Note1 = value;
             }
           }
        
        
           private Double _Number1;
           /// <summary>
           /// Number slots accept literals of any integer type or of decimal, float and double, all
           /// held as Double. For example "2010" typed xsd:int becomes 2010.0, and a null passed
           /// here leaves 0.
           /// </summary>
           public Double Number1
           {
             get
             {
               return _Number1;
             }
             set
             {
               _Number1 = value;
             }
           }
        
        
           private String _Text1;
           /// <summary>
           /// Text slots get the literal's text with each '\n' replaced by a space, a URI node's
           /// absolute URI, or a blank node's internal identifier.
           /// </summary>
           public String Text1
           {
             get
             {
               return _Text1;
             }
             set
             {
               _Text1 = value;
             }
           }
        
        
           private String _URL1;
           /// <summary>
           /// URL slots get a URI node's absolute URI or a literal typed xsd:anyURI. Any other
           /// literal, and every blank node, leaves the slot null.
           /// </summary>
           public String URL1
           {
             get
             {
               return _URL1;
             }
             set
             {
               _URL1 = value;
             }
           }
        
        
           private Boolean _Boolean2;
           public Boolean Boolean2
           {
             get
             {
               return _Boolean2;
             }
             set
             {
               _Boolean2 = value;
             }
           }
        
        
           private DateTime _DateTime2;
           public DateTime DateTime2
           {
             get
             {
               return _DateTime2;
             }
             set
             {
               _DateTime2 = value;
             }
           }
        
        
           private int _Integer2;
           public int Integer2
           {
             get
             {
               return _Integer2;
             }
             set
             {
               _Integer2 = value;
             }
           }
        
        
           private String _Note2;
           public String Note2
           {
             get
             {
               return _Note2;
             }
             set
             {
               _Note2 = value;
             }
           }
        
        
           private Double _Number2;
           public Double Number2
           {
             get
             {
               return _Number2;
             }
             set
             {
               _Number2 = value;
             }
           }
        
        
           private String _Text2;
           public String Text2
           {
             get
             {
               return _Text2;
             }
             set
             {
               _Text2 = value;
             }
           }
        
        
           private String _URL2;
           public String URL2
           {
             get
             {
               return _URL2;
             }
             set
             {
               _URL2 = value;
             }
           }
        
        
           private Boolean _Boolean3;
           public Boolean Boolean3
           {
             get
             {
               return _Boolean3;
             }
             set
             {
               _Boolean3 = value;
             }
           }
        
        
           private DateTime _DateTime3;
           public DateTime DateTime3
           {
             get
             {
               return _DateTime3;
             }
             set
             {
               _DateTime3 = value;
             }
           }
        
        
           private int _Integer3;
           public int Integer3
           {
             get
             {
               return _Integer3;
             }
             set
             {
               _Integer3 = value;
             }
           }
        
        
           private String _Note3;
           public String Note3
           {
             get
             {
               return _Note3;
             }
             set
             {
               _Note3 = value;
             }
           }
        
        
           private Double _Number3;
           public Double Number3
           {
             get
             {
               return _Number3;
             }
             set
             {
               _Number3 = value;
             }
           }
        
        
           private String _Text3;
           public String Text3
           {
             get
             {
               return _Text3;
             }
             set
             {
               _Text3 = value;
             }
           }
        
        
           private String _URL3;
           public String URL3
           {
             get
             {
               return _URL3;
             }
             set
             {
               _URL3 = value;
             }
           }
        
        
           private Boolean _Boolean4;
           public Boolean Boolean4
           {
             get
             {
               return _Boolean4;
             }
             set
             {
               _Boolean4 = value;
             }
           }
        
        
           private DateTime _DateTime4;
           public DateTime DateTime4
           {
             get
             {
               return _DateTime4;
             }
             set
             {
               _DateTime4 = value;
             }
           }
        
        
           private int _Integer4;
           public int Integer4
           {
             get
             {
               return _Integer4;
             }
             set
             {
               _Integer4 = value;
             }
           }
        
        
           private String _Note4;
           public String Note4
           {
             get
             {
               return _Note4;
             }
             set
             {
               _Note4 = value;
             }
           }
        
        
           private Double _Number4;
           public Double Number4
           {
             get
             {
               return _Number4;
             }
             set
             {
               _Number4 = value;
             }
           }
        
        
           private String _Text4;
           public String Text4
           {
             get
             {
               return _Text4;
             }
             set
             {
               _Text4 = value;
             }
           }
        
        
           private String _URL4;
           public String URL4
           {
             get
             {
               return _URL4;
             }
             set
             {
               _URL4 = value;
             }
           }
        
        
           private Boolean _Boolean5;
           public Boolean Boolean5
           {
             get
             {
               return _Boolean5;
             }
             set
             {
               _Boolean5 = value;
             }
           }
        
        
           private DateTime _DateTime5;
           public DateTime DateTime5
           {
             get
             {
               return _DateTime5;
             }
             set
             {
               _DateTime5 = value;
             }
           }
        
        
           private int _Integer5;
           public int Integer5
           {
             get
             {
               return _Integer5;
             }
             set
             {
               _Integer5 = value;
             }
           }
        
        
           private String _Note5;
           public String Note5
           {
             get
             {
               return _Note5;
             }
             set
             {
               _Note5 = value;
             }
           }
        
        
           private Double _Number5;
           public Double Number5
           {
             get
             {
               return _Number5;
             }
             set
             {
               _Number5 = value;
             }
           }
        
        
           private String _Text5;
           public String Text5
           {
             get
             {
               return _Text5;
             }
             set
             {
               _Text5 = value;
             }
           }
        
        
           private String _URL5;
           public String URL5
           {
             get
             {
               return _URL5;
             }
             set
             {
               _URL5 = value;
             }
           }
        
        
           private Boolean _Boolean6;
           public Boolean Boolean6
           {
             get
             {
               return _Boolean6;
             }
             set
             {
               _Boolean6 = value;
             }
           }
        
        
           private DateTime _DateTime6;
           public DateTime DateTime6
           {
             get
             {
               return _DateTime6;
             }
             set
             {
               _DateTime6 = value;
             }
           }
        
        
           private int _Integer6;
           public int Integer6
           {
             get
             {
               return _Integer6;
             }
             set
             {
               _Integer6 = value;
             }
           }
        
        
           private String _Note6;
           public String Note6
           {
             get
             {
               return _Note6;
             }
             set
             {
               _Note6 = value;
             }
           }
        
        
           private Double _Number6;
           public Double Number6
           {
             get
             {
               return _Number6;
             }
             set
             {
               _Number6 = value;
             }
           }
        
        
           private String _Text6;
           public String Text6
           {
             get
             {
               return _Text6;
             }
             set
             {
               _Text6 = value;
             }
           }
        
        
           private String _URL6;
           public String URL6
           {
             get
             {
               return _URL6;
             }
             set
             {
               _URL6 = value;
             }
           }
        
        
           private Boolean _Boolean7;
           public Boolean Boolean7
           {
             get
             {
               return _Boolean7;
             }
             set
             {
               _Boolean7 = value;
             }
           }
        
        
           private DateTime _DateTime7;
           public DateTime DateTime7
           {
             get
             {
               return _DateTime7;
             }
             set
             {
               _DateTime7 = value;
             }
           }
        
        
           private int _Integer7;
           public int Integer7
           {
             get
             {
               return _Integer7;
             }
             set
             {
               _Integer7 = value;
             }
           }
        
        
           private String _Note7;
           public String Note7
           {
             get
             {
               return _Note7;
             }
             set
             {
               _Note7 = value;
             }
           }
        
        
           private Double _Number7;
           public Double Number7
           {
             get
             {
               return _Number7;
             }
             set
             {
               _Number7 = value;
             }
           }
        
        
           private String _Text7;
           public String Text7
           {
             get
             {
               return _Text7;
             }
             set
             {
               _Text7 = value;
             }
           }
        
        
           private String _URL7;
           public String URL7
           {
             get
             {
               return _URL7;
             }
             set
             {
               _URL7 = value;
             }
           }
        
        
           private Boolean _Boolean8;
           public Boolean Boolean8
           {
             get
             {
               return _Boolean8;
             }
             set
             {
               _Boolean8 = value;
             }
           }
        
        
           private DateTime _DateTime8;
           public DateTime DateTime8
           {
             get
             {
               return _DateTime8;
             }
             set
             {
               _DateTime8 = value;
             }
           }
        
        
           private int _Integer8;
           public int Integer8
           {
             get
             {
               return _Integer8;
             }
             set
             {
               _Integer8 = value;
             }
           }
        
        
           private String _Note8;
           public String Note8
           {
             get
             {
               return _Note8;
             }
             set
             {
               _Note8 = value;
             }
           }
        
        
           private Double _Number8;
           public Double Number8
           {
             get
             {
               return _Number8;
             }
             set
             {
               _Number8 = value;
             }
           }
        
        
           private String _Text8;
           public String Text8
           {
             get
             {
               return _Text8;
             }
             set
             {
               _Text8 = value;
             }
           }
        
        
           private String _URL8;
           public String URL8
           {
             get
             {
               return _URL8;
             }
             set
             {
               _URL8 = value;
             }
           }
        
        
           private Boolean _Boolean9;
           public Boolean Boolean9
           {
             get
             {
               return _Boolean9;
             }
             set
             {
               _Boolean9 = value;
             }
           }
        
        
           private DateTime _DateTime9;
           public DateTime DateTime9
           {
             get
             {
               return _DateTime9;
             }
             set
             {
               _DateTime9 = value;
             }
           }
        
        
           private int _Integer9;
           public int Integer9
           {
             get
             {
               return _Integer9;
             }
             set
             {
               _Integer9 = value;
             }
           }
        
        
           private String _Note9;
           public String Note9
           {
             get
             {
               return _Note9;
             }
             set
             {
               _Note9 = value;
             }
           }
        
        
           private Double _Number9;
           public Double Number9
           {
             get
             {
               return _Number9;
             }
             set
             {
               _Number9 = value;
             }
           }
        
        
           private String _Text9;
           public String Text9
           {
             get
             {
               return _Text9;
             }
             set
             {
               _Text9 = value;
             }
           }
        
        
           private String _URL9;
           /// <summary>
           /// The last slot of the generated set. Any mapping that needs a tenth slot of a type
           /// names a property that does not exist here, and the reflective set fails.
           /// </summary>
           public String URL9
           {
             get
             {
               return _URL9;
             }
             set
             {
               _URL9 = value;
             }
           }
         #endregion


        /// <summary>
        /// Used to map type from string to type. When changing, change
        /// generate_schema_file.ps1 generateTypes script.
        ///
        /// The last type is always used as an error flag.
        /// </summary>
        public enum Types { Boolean, DateTime, Integer, Note, Number, Text, URL, ERROR};
        /// <summary>
        /// Matches the mapping's type word exactly and case-sensitively, so "text" or " Text" gives
        /// ERROR. The converter trims the word before calling this, but the slot name it builds
        /// uses the same word, so the word must match a slot prefix exactly.
        /// </summary>
        public static Types getType(String type)
        {
            // The checks are plain equality tests on distinct words, so their order has no effect
            // on the result.
            if (type.Equals("Boolean")) return Types.Boolean;
            else if(type.Equals("Integer")) return Types.Integer;
            else if (type.Equals("DateTime")) return Types.DateTime;
            else if (type.Equals("Note")) return Types.Note;
            else if (type.Equals("Number")) return Types.Number;
            else if (type.Equals("Text")) return Types.Text;
            else if (type.Equals("URL")) return Types.URL;
            else return Types.ERROR;
        }

       

        /// <summary>
        /// SPARQLBDCEntity does not override GetHashCode, so this returns the default object hash.
        /// It differs between two instances with equal content and is not derived from
        /// SparqlResultContent.
        /// </summary>
        public int getSparqlResultID(){ return this.GetHashCode(); }

        
    }


    /// <summary>
    /// Reads entities in two ways: ReadList runs a query and returns one entity per result row,
    /// while ReadItem rebuilds one entity from the SparqlResultContent string that ReadList left on
    /// it.
    /// </summary>
    public class SPARQLResultEntityService
    {
        

        /// <summary>
        /// Given an id, return its item/entry.
        /// </summary>
        /// <remarks>
        /// Format of an id is
        /// "Text1=MyTitle|Integer1=2010|URL1=http://www.geospecies.org/birds#Accipiter_gentilis"..etc
        /// </remarks>
        /// <param name="id"></param>
        /// <returns></returns>
        public static SPARQLBDCEntity ReadItem(string id)
        {
            // Slots that the id does not name keep their defaults: null for strings, 0 or false
            // for numbers and booleans, DateTime.MinValue for dates.
            SPARQLBDCEntity entry = new SPARQLBDCEntity();
            // Splitting on the raw '|' only cuts between pairs, because the converter wrote each
            // '|' inside a value as "%7C". Each part is then decoded back after its name and value
            // are separated. An id of "Text1=a%7Cb|Integer1=5" gives the parts "Text1=a%7Cb" and
            // "Integer1=5".
            string[] idParts = id.Split('|');

            //Iterate over the arguments in the ids
            foreach (string equation in idParts)
            {
                //Split equation in two
                string[] keyValuePairs = GraspTools.splitOnFirstEquation(equation);
                //Fix any encoded pipes
                keyValuePairs[1] = keyValuePairs[1].Replace("%7C", "|");

                // Holds a string, a boxed Int32, Double, Boolean or DateTime, or null.
                // InvokeMember then hands it to the property whose name is the key.
                object realValue;               
                
                // Values longer than 255 characters are cut to 252 and get "..." appended, so the
                // result is exactly 255 characters. A 300-character title keeps its first 252
                // characters. The same limit applies to URL slots below.
                if (keyValuePairs[0].StartsWith("Text") || keyValuePairs[0].StartsWith("Note"))
                {
                    //Truncate if greater than 255.
                    realValue = keyValuePairs[1].Length > 255 ?
                    keyValuePairs[1].Substring(0, 252) + "..." : 
                    keyValuePairs[1];
                }
                else if (keyValuePairs[0].StartsWith("URL"))
                {
                    //Truncate if greater than 255.
                    realValue = keyValuePairs[1].Length > 255 ? 
                        keyValuePairs[1].Substring(0, 252) + "..." : 
                        keyValuePairs[1];
                } else if (keyValuePairs[0].StartsWith("Integer"))
                {
                    // The value was written by the converter with Int32.ToString, so it parses
                    // back unchanged. An empty value, which the converter writes for an unbound or
                    // unconvertible variable, throws FormatException and becomes null, which the
                    // slot receives as 0.
                    try {
                        // Parses with the current culture, the same culture the converter's
                        // ToString used when it built the id.
                        realValue = Int32.Parse(keyValuePairs[1]);
                    } catch (FormatException){
                        realValue = null;
                    }   
                }
                else if (keyValuePairs[0].StartsWith("Number"))
                {
                    try {
                        // Both the write and this parse use the current culture, so the text
                        // round-trips on the same machine settings. In a culture with a decimal
                        // comma, 3.5 was written as "3,5" and reads back as 3.5.
                        realValue = Double.Parse(keyValuePairs[1]) ;
                    } catch (FormatException){
                        // An empty number (no number in the row) becomes null, the slot's 0, as
                        // in ReadList.
                        realValue = null;
                    }
                }
                else if (keyValuePairs[0].StartsWith("Boolean"))
                {
                    try {
                        // The converter wrote the value with Boolean.ToString, giving "True" or
                        // "False", which Boolean.Parse accepts in any case. An empty value becomes
                        // null and so false.
                        realValue = Boolean.Parse(keyValuePairs[1]);
                    } catch (FormatException) {
                        realValue = null;
                    }
                }
                else if (keyValuePairs[0].StartsWith("DateTime"))
                {
                    try {
                        // DateTime.ToString wrote the value in the current culture, so parsing
                        // with CurrentCulture and AssumeLocal reads it back. The round trip keeps
                        // whole seconds, since the default format does not show fractions of a
                        // second.
                        realValue =  DateTime.Parse(keyValuePairs[1], CultureInfo.CurrentCulture, DateTimeStyles.AssumeLocal);
                    } catch (FormatException) {
                        realValue = null;
                    }
                }
                else
                {
                    realValue = "unknown: " + keyValuePairs[0];
                }
                
                //Insert path the entry for current key, and insert value
                entry.GetType().InvokeMember(keyValuePairs[0], 
                                              BindingFlags.SetProperty|BindingFlags.Instance | BindingFlags.Public ,
				 			                  Type.DefaultBinder, 
                                              entry, new Object[] {realValue} );
                

            }
            // SparqlResultContent is a public field and is not one of the typed slots, so the loop
            // never sets it: the item keeps its identifier.
            entry.SparqlResultContent = id;
            
            // The entity carries the values parsed from the id, not values read again from the
            // endpoint.
            return entry;
        }


        /// <summary>
        /// Reads sparql result based upon input parameters.
        /// NOTE: assumes
        /// that query is manunally limiting results. Easy way to insert limits:
        /// http://stackoverflow.com/questions/10882852/how-to-use-sparql-order-by-and-offset
        /// </summary>
        /// <param name="SPARQLquery"></param>
        /// <param name="VariableMapping"></param>
        /// <param name="endpointURL"></param>
        /// <returns></returns>
        public static List<SPARQLBDCEntity> ReadList(
            string SPARQLquery,
            string VariableMapping,
            string endpointURL)
        {
            
            // A null or empty endpoint falls back to a local endpoint on port 8080 at path
            // /sparql.
            if (endpointURL == null || endpointURL.Equals("")){
                endpointURL = "http://localhost:8080/sparql";
            }
            // The mapping is parsed once, so every row uses the same variable-to-slot assignment.
            // A mapping entry without '=' makes the converter's Substring call throw here, before
            // any query is sent. A variable named twice makes its Dictionary.Add throw.
            SPARQLDotNetTypeConverter fancyMap = new SPARQLDotNetTypeConverter(VariableMapping);
            List<SPARQLBDCEntity> results = new List<SPARQLBDCEntity>();
            // The same URL is passed for both the query and update endpoints of dotNetRDF's
            // GenericManager. Only querying is done here, and the connection is disposed after it.
            IQueryableStorage DataStore = new GenericManager(endpointURL, endpointURL);
            SparqlResultSet sparqlResult;
            // dotNetRDF's Query returns a SparqlResultSet for result-set queries and a graph for
            // graph-producing queries such as CONSTRUCT. Only the first kind passes this cast. The
            // result set is held in memory, so it can still be read after the using block disposes
            // the connection.
            using (DataStore) sparqlResult = (SparqlResultSet) DataStore.Query(SPARQLquery);

            // Rows are converted in the order the endpoint returned them. Variables of a row that
            // the mapping doesn't name are skipped by convertTypes.
            foreach (SparqlResult row in sparqlResult.Results)
            {
                // Each entity gets its typed slots and the "Slot=value|..." string that ReadItem
                // later accepts as an id.
                SPARQLBDCEntity bdcEntity = fancyMap.convertTypes(row);
                results.Add(bdcEntity);
            }
              
            // An empty result set gives an empty list. No paging is done, so the list holds every
            // row the query returns.
            return results;
        }
    }

}
