/*
 * Tests GraspTools.parseMappingsAsJSON, which reads a JSON array of variable and action objects
 * into four collections: a hide list and the documents, send and show maps. The collections are
 * fields, so each test starts them empty and successive parse calls add to the same ones.
 */
using System;
using System.Collections.Generic;
using Grasp.ServiceLibrary.Tools;
using Xunit;

namespace GraspTests
{
    public class VariableMappingsTests
    {
        private readonly List<string> hide = new List<string>();
        private readonly Dictionary<string, string> documents = new Dictionary<string, string>();
        private readonly Dictionary<string, string> send = new Dictionary<string, string>();
        private readonly Dictionary<string, string> show = new Dictionary<string, string>();

        private void parse(string json)
        {
            GraspTools.parseMappingsAsJSON(json, hide, documents, send, show);
        }

        [Fact]
        public void EachActionFillsItsCollection()
        {
            Guid field = Guid.NewGuid();
            // The expected results show the rules: a leading ? is dropped from the variable, a
            // send, show or link_to without a value maps the variable to its own name, link_to
            // goes into show, a link_to_doc with an empty value gets Guid.Empty, and hide adds the
            // name to the list.
            parse("[{\"variable\": \"?label\", \"action\": \"show\", \"value\": \"Name\"}, {\"variable\": \"uri\", \"action\": \"send\", \"value\": \"TermNode.URI\"},"
                + " {\"variable\": \"uri\", \"action\": \"show\", \"value\": \"\"}, {\"variable\": \"link\", \"action\": \"link_to\"},"
                + " {\"variable\": \"term\", \"action\": \"link_to_doc\", \"value\": \"" + field + "\"}, {\"variable\": \"any\", \"action\": \"link_to_doc\", \"value\": \"\"},"
                + " {\"variable\": \"x\", \"action\": \"hide\"}, {\"variable\": \"y\", \"action\": \"send\"}]");

            // uri is in both show and send, since each action fills only its own map.
            Assert.Equal(new Dictionary<string, string> { { "label", "Name" }, { "uri", "uri" }, { "link", "link" } }, show);
            Assert.Equal(new Dictionary<string, string> { { "uri", "TermNode.URI" }, { "y", "y" } }, send);
            Assert.Equal(new Dictionary<string, string> { { "term", field.ToString() }, { "any", Guid.Empty.ToString() } }, documents);
            Assert.Equal(new[] { "x" }, hide);
        }

        [Fact]
        public void EmptyTextHoldsNoMappingsAndBadTextIsRefused()
        {
            // Empty and null text are both accepted and add nothing.
            parse("");
            parse(null);
            Assert.Empty(show);

            // Each bad input throws ArgumentException: an object instead of an array, an entry
            // with no variable, and an unknown action.
            Assert.Throws<ArgumentException>(() => parse("{\"variable\": \"x\"}"));
            Assert.Throws<ArgumentException>(() => parse("[{\"action\": \"show\"}]"));
            Assert.Throws<ArgumentException>(() => parse("[{\"variable\": \"x\", \"action\": \"paint\"}]"));
        }
    }
}
