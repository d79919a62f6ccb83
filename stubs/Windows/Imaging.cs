/*
 * Stand-in for the Windows Runtime's image decoding (Windows.Graphics.Imaging), which Mono does not
 * have. BitmapDecoder decodes with System.Drawing, so bytes that are no image end the operation
 * with an error, as the real decoder does, and the software bitmap is turned upright by the image's
 * EXIF orientation when asked. Only the members that LocalOcrEngine uses are here.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Graphics.Imaging {
public enum BitmapPixelFormat {
    Bgra8
}

public enum BitmapAlphaMode {
    Premultiplied
}

public enum ExifOrientationMode {
    IgnoreExifOrientation,
    RespectExifOrientation
}

public enum ColorManagementMode {
    DoNotColorManage
}

public sealed class BitmapTransform {
}

public sealed class SoftwareBitmap : IDisposable {
    internal SoftwareBitmap(Bitmap image) {
        Image = image;
    }

    internal Bitmap Image { get; private set; }

    public void Dispose() {
        Image.Dispose();
    }
}

public sealed class BitmapDecoder {
    private const int OrientationTag = 0x0112;
    private readonly Bitmap image;
    private readonly int orientation;

    private BitmapDecoder(Bitmap image, int orientation) {
        this.image = image;
        this.orientation = orientation;
    }

    /// <summary>
    /// Decodes the stream from its current position.
    /// </summary>
    public static IAsyncOperation<BitmapDecoder> CreateAsync(InMemoryRandomAccessStream stream) {
        return new FinishedOperation<BitmapDecoder>(delegate {
            using (Image decoded = System.Drawing.Image.FromStream(stream.Data)) {
                int orientation = 1;
                foreach (PropertyItem property in decoded.PropertyItems) {
                    if (property.Id == OrientationTag && property.Value.Length >= 2) {
                        orientation = BitConverter.ToUInt16(property.Value, 0);
                    }
                }
                return new BitmapDecoder(new Bitmap(decoded), orientation);
            }
        });
    }

    public IAsyncOperation<SoftwareBitmap> GetSoftwareBitmapAsync(BitmapPixelFormat pixelFormat, BitmapAlphaMode alphaMode, BitmapTransform transform, ExifOrientationMode exifOrientationMode, ColorManagementMode colorManagementMode) {
        return new FinishedOperation<SoftwareBitmap>(delegate {
            Bitmap copy = new Bitmap(image);
            if (exifOrientationMode == ExifOrientationMode.RespectExifOrientation) {
                copy.RotateFlip(Upright(orientation));
            }
            return new SoftwareBitmap(copy);
        });
    }

    /// <summary>
    /// The turn that brings an image stored with EXIF orientation 1 to 8 upright.
    /// </summary>
    private static RotateFlipType Upright(int orientation) {
        switch (orientation) {
            case 2: return RotateFlipType.RotateNoneFlipX;
            case 3: return RotateFlipType.Rotate180FlipNone;
            case 4: return RotateFlipType.RotateNoneFlipY;
            case 5: return RotateFlipType.Rotate90FlipX;
            case 6: return RotateFlipType.Rotate90FlipNone;
            case 7: return RotateFlipType.Rotate270FlipX;
            case 8: return RotateFlipType.Rotate270FlipNone;
            default: return RotateFlipType.RotateNoneFlipNone;
        }
    }
}
}
