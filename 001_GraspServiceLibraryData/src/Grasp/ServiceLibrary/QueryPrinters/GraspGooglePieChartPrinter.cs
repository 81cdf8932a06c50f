namespace Grasp.ServiceLibrary.QueryPrinters
{
    /// <summary>
    /// The result as a Google pie chart: a slice a row, sized by the first variable of numbers.
    /// </summary>
    public class GraspGooglePieChartPrinter : GraspGoogleChartPrinter
    {
        public override string ID { get { return "piechart"; } }
        public override string Name { get { return "Google Pie Chart"; } }
        protected override string ChartType { get { return "PieChart"; } }
        protected override int MaxValues { get { return 1; } }
    }
}
