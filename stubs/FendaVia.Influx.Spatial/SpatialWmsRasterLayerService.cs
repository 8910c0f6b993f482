// Stand-in for the platform's WMS raster layer service: gives the grid of a layer's spatial series at a time and
// renders it as a PNG image kept in memory under a name (values coloured with the colour scale named like the
// layer, or a rainbow, over the grid's range; missing values transparent).
using System.Collections.Concurrent;
using FendaVia.Em2s;
using FendaVia.Influx.Execution;
using SkiaSharp;

namespace FendaVia.Influx.Spatial
{
    public interface ISpatialWmsRasterLayerService
    {
        RasterImageResult GetRasterData(Guid layerId, DateTime time);

        byte[] GetImageContent(string imageName);
    }

    // Keep one instance for the whole host (singleton) so rendered images stay available.
    public class SpatialWmsRasterLayerService : ISpatialWmsRasterLayerService
    {
        private readonly IExecutionEntityStore entityStore;
        private readonly ConcurrentDictionary<string, byte[]> images = new ConcurrentDictionary<string, byte[]>(StringComparer.Ordinal);

        public SpatialWmsRasterLayerService(IExecutionEntityStore entityStore)
        {
            this.entityStore = entityStore;
        }

        // The last grid at or before the time; its image is rendered and named "<layer id>_<grid time ticks>.png".
        public RasterImageResult GetRasterData(Guid layerId, DateTime time)
        {
            var layer = entityStore.GetEntityIfExists(layerId) as SpatialWmsRasterLayer
                ?? throw new InvalidOperationException($"No spatial WMS raster layer has the id {layerId}.");
            var timeSeries = layer.SpatialTimeSeries
                ?? throw new InvalidOperationException($"The spatial WMS raster layer '{layer.Name}' has no spatial time series.");

            var utcTime = time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time;
            var result = RasterImageResult.Create(timeSeries, timeSeries.GetRasterAt(utcTime));
            if (result.Time.HasValue && result.Columns > 0 && result.Rows > 0 && result.Values.Length >= result.Columns * result.Rows)
            {
                var colorizer = ColorizerInterpoler
                    .Create(false, false, false, entityStore.Entities.GetColorScaleOrRainbow(layer.Name))
                    .WithExtrema(NumericalExtrema.Create(result.Minimum, result.Maximum));
                var name = $"{layerId:N}_{result.Time.Value.Ticks}.png";
                images[name] = RenderPng(result, colorizer);
                result.ImageName = name;
            }

            return result;
        }

        // The bytes of an image rendered before, or null when no image has that name.
        public byte[] GetImageContent(string imageName)
        {
            return imageName != null && images.TryGetValue(imageName, out var content) ? content : null;
        }

        // One pixel per grid cell in the colorizer's colour, missing cells transparent, encoded as PNG by SkiaSharp.
        private static byte[] RenderPng(RasterImageResult raster, ColorizerInterpoler colorizer)
        {
            using var bitmap = new SKBitmap(raster.Columns, raster.Rows, SKColorType.Rgba8888, SKAlphaType.Unpremul);
            bitmap.Erase(SKColors.Transparent);
            for (var row = 0; row < raster.Rows; row++)
            {
                for (var column = 0; column < raster.Columns; column++)
                {
                    var value = raster.Values[row * raster.Columns + column];
                    if (value.HasValue)
                    {
                        var color = colorizer.GetColor(value.Value);
                        bitmap.SetPixel(column, row, new SKColor(color.R, color.G, color.B));
                    }
                }
            }

            using var data = bitmap.Encode(SKEncodedImageFormat.Png, 100);
            return data.ToArray();
        }
    }
}
