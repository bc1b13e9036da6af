/*
 * Shrinks an image to fit a bounding size and re-encodes it as JPEG under a byte limit.
 * GetCompressedJpeg decodes the bytes and scales down, never up, keeping the aspect ratio. It then
 * binary-searches JPEG quality from 20 to 100 for the highest value whose output fits. Encoders
 * come from a lock-guarded cache keyed by upper-case MIME type. If quality 20 is still too big,
 * ImageTooLargeException is thrown.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;

namespace HarePoint.SelfService
{
	[Serializable]
	public class ImageTooLargeException : ArgumentOutOfRangeException
	{
		public ImageTooLargeException()
		{ }

		public ImageTooLargeException(string message)
			: base(message)
		{ }

		public ImageTooLargeException(string message, Exception inner)
			: base(message, inner)
		{ }

		protected ImageTooLargeException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{ }
	}

	[Serializable]
	public class ImageInfo
	{
		public int Length { get; private set; }
		public Size Size { get; private set; }
		public bool IsStandard { get; private set; }

		public ImageInfo(int length, Size size, bool isStandard)
		{
			Length = length;
			Size = size;
			IsStandard = isStandard;
		}
	}

	public class ImageCompressionResult
	{
		public byte[] Origin { get; private set; }
		public byte[] Result { get; private set; }
		public Size Before { get; private set; }
		public Size After { get; private set; }

		public ImageCompressionResult(byte[] origin, byte[] result, Size before, Size after)
		{
			Origin = origin;
			Result = result;
			Before = before;
			After = after;
		}
	}

	public static class ImageUtils
	{
		/// <summary>
		/// Filled on first access with every installed encoder. Keys are upper-cased so MIME
		/// lookups ignore case.
		/// </summary>
		private static Dictionary<string, ImageCodecInfo> encoders;
		private static readonly object encodersLock = new object();

		private static Dictionary<string, ImageCodecInfo> Encoders
		{
			get {
				lock (encodersLock) {
					if (encoders == null) {
						encoders = new Dictionary<string, ImageCodecInfo>();
					}

					if (encoders.Count == 0) {
						foreach (ImageCodecInfo encoder in ImageCodecInfo.GetImageEncoders()) {
							encoders.Add(encoder.MimeType.ToUpperInvariant(), encoder);
						}
					}

					return
						encoders;
				}
			}
		}

		/// <summary>
		/// Returns null when no installed encoder matches the MIME type.
		/// </summary>
		private static ImageCodecInfo GetEncoderInfo(string mimeType)
		{
			String mt = mimeType.ToUpperInvariant();

			if (Encoders.ContainsKey(mt)) {
				return Encoders[mt];
			}

			return null;
		}

		private static Bitmap ResizeImage(Image image, Size size)
		{
			var result = new Bitmap(size.Width, size.Height);

			using (var graphics = Graphics.FromImage(result)) {
				graphics.CompositingQuality = CompositingQuality.HighQuality;
				graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
				graphics.SmoothingMode = SmoothingMode.HighQuality;
				// JPEG has no alpha channel, so transparent source areas end up white on this
				// canvas.
				graphics.Clear(Color.White);
				graphics.DrawImage(image, 0, 0, result.Width, result.Height);
			}

			return result;
		}

		private static MemoryStream SaveJpeg(Image image, int quality)
		{
			var result = new MemoryStream();

			using (var encoderParams = new EncoderParameter(Encoder.Quality, (long)quality)) {
				ImageCodecInfo codecInfo = GetEncoderInfo("image/jpeg");

				using (var parameters = new EncoderParameters(1)) {
					parameters.Param[0] = encoderParams;
					image.Save(result, codecInfo, parameters);
				}
			}

			return result;
		}

		public static ImageCompressionResult GetCompressedJpeg(byte[] origin, Size maxSize, int maxLength)
		{
			using (var stream = new MemoryStream(origin)) {
				using (Image originalImage = Image.FromStream(stream)) {
					// Starting at 1.0 means small images keep their size. For example, 4000x3000
					// in an 800x800 box gives zoom min(1, 0.2, 0.267) = 0.2, so the result is
					// 800x600.
					double zoom = 1.0;
					zoom = Math.Min(zoom, (double)maxSize.Width / originalImage.Width);
					zoom = Math.Min(zoom, (double)maxSize.Height / originalImage.Height);

					// Truncation could yield 0 for very thin images, so each side is kept at least
					// 1 pixel.
					var resultSize = new Size(Math.Max((int)(zoom * originalImage.Width), 1), Math.Max((int)(zoom * originalImage.Height), 1));

					using (Bitmap resized = ResizeImage(originalImage, resultSize)) {
						int minQuality = 20;
						// The upper bound is exclusive (101) so quality 100 can be reached.
						// Throughout the search, minQuality is the best quality assumed to fit and
						// maxQuality the lowest known too large. Example: 20/101 tries 60; if it
						// fits, 60/101 then tries 80.
						int maxQuality = 100 + 1;

						while ((maxQuality - minQuality) > 1) {
							int quality = (minQuality + maxQuality) / 2;
							using (MemoryStream ms = SaveJpeg(resized, quality)) {
								if (ms.Length <= maxLength) {
									minQuality = quality;
								}
								else {
									maxQuality = quality;
								}
							}
						}

						// Quality 20 is never tried inside the loop, so the final encode must
						// check the limit again.
						using (MemoryStream ms = SaveJpeg(resized, minQuality)) {
							if (ms.Length > maxLength) {
								throw new ImageTooLargeException(
									String.Format(CultureInfo.InvariantCulture, "Image can't be compressed to {0} bytes.", maxLength));
							}

							// Saving leaves the stream at its end, so it is rewound before copying
							// out the bytes.
							ms.Position = 0;
							var result = new byte[ms.Length];
							ms.Read(result, 0, result.Length);
							return new ImageCompressionResult(origin, result, originalImage.Size, resultSize);
						}
					}
				}
			}
		}
	}
}
