// Stand-in for the platform's 2D client values and vector maths (points, regression, active area).
using FendaVia.Em2s.TimeSeries;
using Newtonsoft.Json;

namespace FendaVia.Influx.Client
{
    public class ClientVector2D
    {
        public ClientVector2D(ClientFormattedDoubleValue x, ClientFormattedDoubleValue y)
        {
            this.X = x;
            this.Y = y;
        }

        [JsonProperty]
        public ClientFormattedDoubleValue X { get; private set; }

        [JsonProperty]
        public ClientFormattedDoubleValue Y { get; private set; }
    }

    public class ClientVector2DDataSample
    {
        public ClientVector2DDataSample(DataSample<ClientVector2D> sample)
        {
            this.Time = sample.Time;
            this.Value = sample.Value;
            this.IsValid = sample.IsValid && !sample.IsMissing;
        }

        [JsonProperty]
        public DateTime Time { get; private set; }

        [JsonProperty]
        public ClientVector2D Value { get; private set; }

        [JsonProperty]
        public bool IsValid { get; private set; }
    }

    public class ClientVector2DDataSampleResult
    {
        public ClientTimeSeriesInformation XTimeSeriesInformation { get; set; }

        public ClientTimeSeriesInformation YTimeSeriesInformation { get; set; }

        public ClientVector2DDataSample[] Data { get; set; }
    }

    // Least-squares line y = Slope * x + Intercept, with Pearson's correlation coefficient.
    public class LinearRegression
    {
        [JsonProperty]
        public double Slope { get; internal set; }

        [JsonProperty]
        public double Intercept { get; internal set; }

        [JsonProperty]
        public double CorrelationCoefficient { get; internal set; }
    }

    public static class VectorMathHelper
    {
        // Slope of the least-squares line through the origin (sum of x*y over sum of x*x); 0 without points.
        public static double ComputeActiveArea(Vector2D[] points)
        {
            var valid = (points ?? Array.Empty<Vector2D>()).Where(p => p != null && double.IsFinite(p.X) && double.IsFinite(p.Y)).ToArray();
            double sumXX = valid.Sum(p => p.X * p.X);
            return sumXX == 0 ? 0 : valid.Sum(p => p.X * p.Y) / sumXX;
        }

        // Ordinary least squares on the points' values; all zero with fewer than two points.
        public static LinearRegression ComputeLinearRegression(ClientVector2DDataSample[] samples)
        {
            var points = (samples ?? Array.Empty<ClientVector2DDataSample>())
                .Where(s => s?.Value?.X?.Value != null && s.Value.Y?.Value != null)
                .Select(s => (X: s.Value.X.Value.Value, Y: s.Value.Y.Value.Value))
                .ToArray();

            var result = new LinearRegression();
            if (points.Length < 2)
            {
                return result;
            }

            double meanX = points.Average(p => p.X);
            double meanY = points.Average(p => p.Y);
            double sxx = points.Sum(p => (p.X - meanX) * (p.X - meanX));
            double syy = points.Sum(p => (p.Y - meanY) * (p.Y - meanY));
            double sxy = points.Sum(p => (p.X - meanX) * (p.Y - meanY));

            if (sxx > 0)
            {
                result.Slope = sxy / sxx;
                result.Intercept = meanY - result.Slope * meanX;
            }
            else
            {
                result.Intercept = meanY;
            }

            result.CorrelationCoefficient = sxx > 0 && syy > 0 ? sxy / Math.Sqrt(sxx * syy) : 0;
            return result;
        }
    }
}
