/*
 * Checks GraspTools helpers on dotNetRDF result sets: filling in unbound variables, turning a
 * graph into subject, predicate and object rows, and running a call under a timeout.
 */
using System;
using System.Linq;
using System.Threading;
using Grasp.ServiceLibrary.Tools;
using VDS.RDF;
using VDS.RDF.Query;
using Xunit;

namespace GraspTests
{
    public class SparqlResultToolsTests
    {
        [Fact]
        public void UnboundVariablesAreBoundToNullInEveryResult()
        {
            // The first binding lacks b and never, and the second lacks never, so "never" is bound
            // nowhere.
            SparqlResultSet results = QueryPrinterTests.Results(@"{""head"": {""vars"": [""a"", ""b"", ""never""]}, ""results"": {""bindings"": [
                {""a"": {""type"": ""literal"", ""value"": ""1""}}, {""a"": {""type"": ""literal"", ""value"": ""2""}, ""b"": {""type"": ""uri"", ""value"": ""http://ex.org/b""}}]}}");

            SparqlResultSet rewritten = GraspTools.rewriteUnboundVars(results);

            Assert.Equal(new[] { "a", "b", "never" }, rewritten.Variables);
            Assert.Equal(2, rewritten.Count);
            // After the rewrite every result lists all three head variables, with null for missing
            // values, while bound values are kept.
            Assert.All(rewritten, r => Assert.Equal(new[] { "a", "b", "never" }, r.Variables));
            Assert.Null(rewritten[0]["b"]);
            Assert.Null(rewritten[1]["never"]);
            Assert.Equal("http://ex.org/b", ((IUriNode)rewritten[1]["b"]).Uri.AbsoluteUri);
            Assert.Equal("1", ((ILiteralNode)rewritten[0]["a"]).Value);
        }

        [Fact]
        public void GraphBecomesResultsOfSubjectPredicateObject()
        {
            Graph graph = new Graph();
            INode s = graph.CreateUriNode(new Uri("http://ex.org/s"));
            INode p = graph.CreateUriNode(new Uri("http://ex.org/p"));
            graph.Assert(s, p, graph.CreateLiteralNode("o1"));
            // A blank node object checks that nodes which are neither literals nor URIs are
            // carried over as well.
            graph.Assert(s, p, graph.CreateBlankNode());

            SparqlResultSet results = GraspTools.convertGraphToSparqlResultSet(graph);

            Assert.Equal(new[] { "s", "p", "o" }, results.Variables);
            Assert.Equal(2, results.Count);
            Assert.All(results, r => { Assert.Equal(s, r["s"]); Assert.Equal(p, r["p"]); });
            // Objects are compared sorted by their text, since row order is not asserted.
            Assert.Equal(graph.Triples.Select(t => t.Object).OrderBy(o => o.ToString()), results.Select(r => r["o"]).OrderBy(o => o.ToString()));
        }

        [Fact]
        public void RunAsyncGivesTheResultTheErrorOrATimeout()
        {
            Assert.Equal(42, GraspTools.RunAsync(TimeSpan.FromSeconds(5), () => 42));
            // The exception comes out as thrown, not wrapped.
            Assert.Throws<InvalidOperationException>(() => GraspTools.RunAsync<object>(TimeSpan.FromSeconds(5), () => { throw new InvalidOperationException("endpoint down"); }));
            // 50 ms runs out long before the 2 s sleep ends, so TimeoutException is expected.
            Assert.Throws<TimeoutException>(() => GraspTools.RunAsync(TimeSpan.FromMilliseconds(50), () => { Thread.Sleep(2000); return 0; }));
        }
    }
}
