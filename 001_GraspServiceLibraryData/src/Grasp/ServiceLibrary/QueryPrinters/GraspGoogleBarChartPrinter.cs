namespace Grasp.ServiceLibrary.QueryPrinters
{
    /// <summary>
    /// The result as a Google bar chart: a group of horizontal bars a row, a bar a variable of numbers.
    /// </summary>
    public class GraspGoogleBarChartPrinter : GraspGoogleChartPrinter
    {
        public override string ID { get { return "barchart"; } }
        public override string Name { get { return "Google Bar Chart"; } }
        protected override string ChartType { get { return "BarChart"; } }
    }
}
