namespace Grasp.ServiceLibrary.QueryPrinters
{
    /// <summary>
    /// The result as a Google area chart: a point a row on each area, an area a variable of numbers.
    /// </summary>
    public class GraspGoogleAreaChartPrinter : GraspGoogleChartPrinter
    {
        public override string ID { get { return "areachart"; } }
        public override string Name { get { return "Google Area Chart"; } }
        protected override string ChartType { get { return "AreaChart"; } }
    }
}
