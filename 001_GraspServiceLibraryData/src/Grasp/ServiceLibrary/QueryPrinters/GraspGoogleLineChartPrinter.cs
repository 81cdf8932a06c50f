namespace Grasp.ServiceLibrary.QueryPrinters
{
    /// <summary>
    /// The result as a Google line chart: a point a row on each line, a line a variable of numbers.
    /// </summary>
    public class GraspGoogleLineChartPrinter : GraspGoogleChartPrinter
    {
        public override string ID { get { return "linechart"; } }
        public override string Name { get { return "Google Line Chart"; } }
        protected override string ChartType { get { return "LineChart"; } }
    }
}
