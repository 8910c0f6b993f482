// Stand-in for the platform's WMS raster layer service: gives the grid of a layer's spatial series at a time and
// renders it as a PNG image kept in memory under a name (values coloured with the colour scale named like the
// layer, or a rainbow, over the grid's range; missing values transparent).
using System.Collections.Concurrent;
using System.Drawing;
using System.IO.Compression;
using FendaVia.Em2s;
using FendaVia.Influx.Execution;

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

        private static byte[] RenderPng(RasterImageResult raster, ColorizerInterpoler colorizer)
        {
            var width = raster.Columns;
            var height = raster.Rows;
            var pixels = new byte[height * (1 + width * 4)];
            for (var row = 0; row < height; row++)
            {
                var offset = row * (1 + width * 4);
                pixels[offset] = 0;
                for (var column = 0; column < width; column++)
                {
                    var value = raster.Values[row * width + column];
                    var index = offset + 1 + column * 4;
                    if (value.HasValue)
                    {
                        var color = colorizer.GetColor(value.Value);
                        pixels[index] = color.R;
                        pixels[index + 1] = color.G;
                        pixels[index + 2] = color.B;
                        pixels[index + 3] = 255;
                    }
                }
            }

            using var output = new MemoryStream();
            output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            var header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 8;
            header[9] = 6;
            WriteChunk(output, "IHDR", header);
            using (var compressed = new MemoryStream())
            {
                using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true))
                {
                    zlib.Write(pixels);
                }

                WriteChunk(output, "IDAT", compressed.ToArray());
            }

            WriteChunk(output, "IEND", Array.Empty<byte>());
            return output.ToArray();
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var length = new byte[4];
            WriteBigEndian(length, 0, (uint)data.Length);
            stream.Write(length);
            var typeAndData = new byte[4 + data.Length];
            for (var i = 0; i < 4; i++)
            {
                typeAndData[i] = (byte)type[i];
            }

            Array.Copy(data, 0, typeAndData, 4, data.Length);
            stream.Write(typeAndData);
            var crc = new byte[4];
            WriteBigEndian(crc, 0, Crc32(typeAndData));
            stream.Write(crc);
        }

        private static void WriteBigEndian(byte[] buffer, int offset, uint value)
        {
            buffer[offset] = (byte)(value >> 24);
            buffer[offset + 1] = (byte)(value >> 16);
            buffer[offset + 2] = (byte)(value >> 8);
            buffer[offset + 3] = (byte)value;
        }

        private static uint Crc32(byte[] data)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in data)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
                }
            }

            return crc ^ 0xFFFFFFFFu;
        }
    }
}
