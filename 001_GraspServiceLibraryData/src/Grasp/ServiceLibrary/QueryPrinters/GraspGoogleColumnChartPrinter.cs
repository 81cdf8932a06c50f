namespace Grasp.ServiceLibrary.QueryPrinters
{
    /// <summary>
    /// The result as a Google column chart: a group of columns a row, a column a variable of numbers.
    /// </summary>
    public class GraspGoogleColumnChartPrinter : GraspGoogleChartPrinter
    {
        public override string ID { get { return "columnchart"; } }
        public override string Name { get { return "Google Column Chart"; } }
        protected override string ChartType { get { return "ColumnChart"; } }
    }
}
