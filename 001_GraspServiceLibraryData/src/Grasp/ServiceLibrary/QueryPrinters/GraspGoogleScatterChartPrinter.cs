namespace Grasp.ServiceLibrary.QueryPrinters
{
    /// <summary>
    /// The result as a Google scatter chart: a point a row and variable of numbers, placed by the Label variable's number.
    /// </summary>
    public class GraspGoogleScatterChartPrinter : GraspGoogleChartPrinter
    {
        public override string ID { get { return "scatterchart"; } }
        public override string Name { get { return "Google Scatter Chart"; } }
        protected override string ChartType { get { return "ScatterChart"; } }
        protected override bool NumericLabel { get { return true; } }
    }
}
