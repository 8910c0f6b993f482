/*
 * Turns a sequence of two-dimensional samples into client-ready vector samples, each stamped with
 * one caller-supplied time rather than the sample's own time. The public method maps every sample
 * through the private overloads, which format the X component with the precipitation quantity and
 * the Y component with the volume quantity.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Client;
using FendaVia.Influx.Users;
using Vector2D = FendaVia.Em2s.TimeSeries.Vector2D;

namespace FendaVia.Influx.WebApi.ECP;

public static class ECPComputationExtentions
{
    /// <summary>
    /// Order is preserved and an empty input gives an empty array; note that volume comes before
    /// precipitation in the parameter list, but X is formatted against precipitation.
    /// </summary>
    public static ClientVector2DDataSample[] ToClientVector2DDataSample(this IEnumerable<DataSample<Vector2D>> rainPerOverVolume, DateTime time, IExtendedFormattedDataSampleConverter dataSampleConverter, Quantity volume, Quantity precipitation)
        => rainPerOverVolume.Select(v => v.ToClientVector2D(time, dataSampleConverter, volume, precipitation)).Select(vector => new ClientVector2DDataSample(DataSampleHelper.CreateRaw(time, vector))).ToArray();

    private static ClientVector2D ToClientVector2D(this DataSample<Vector2D> vectorSample, DateTime time, IExtendedFormattedDataSampleConverter dataSampleConverter, Quantity volume, Quantity precipitation) 
        => ToClientVector2D(vectorSample.Value, time, dataSampleConverter, volume, precipitation);

    private static ClientVector2D ToClientVector2D(this Vector2D vector, DateTime time, IExtendedFormattedDataSampleConverter dataSampleConverter, Quantity volume, Quantity precipitation)
    {
        var dataSampleX = DataSampleHelper.CreateRaw(time, vector.X);
        var xValue = new ClientFormattedDoubleValue(dataSampleConverter.GetFormattedDataSample(precipitation, dataSampleX));

        var dataSampleY = DataSampleHelper.CreateRaw(time, vector.Y);
        var yValue = new ClientFormattedDoubleValue(dataSampleConverter.GetFormattedDataSample(volume, dataSampleY));

        return new ClientVector2D(xValue, yValue);
    }
}
