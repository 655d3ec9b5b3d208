// Stand-in for the Godot engine, written from the game's callers: textures, images, gradients, curves and noise.
// No image is decoded or encoded; an Image is a plain grid of colours.

namespace Godot;

public partial class Texture : Resource { }

public partial class Texture2D : Texture
{
    /// <summary>
    /// Null for every texture but ImageTexture here; in Godot every texture gives its pixels as an
    /// Image.
    /// </summary>
    public virtual Image GetImage() => null;
}

public partial class ImageTexture : Texture2D
{
    private Image _image;
    public static ImageTexture CreateFromImage(Image image) => new() { _image = image };
    public override Image GetImage() => _image;
}

public partial class Image : Resource
{
    public enum Format : long
    {
        L8 = 0, Rgba8 = 5
    }
    public enum Interpolation : long { Nearest = 0, Bilinear = 1, Lanczos = 4 }

    private int _width, _height;
    private Color[] _pixels = System.Array.Empty<Color>();

    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
        new() { _width = width, _height = height, _pixels = new Color[width * height] };

    public int GetWidth() => _width;
    public int GetHeight() => _height;
    public Color GetPixel(int x, int y) => _pixels[y * _width + x];
    public void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color;
    public bool IsCompressed() => false;
    public Error Decompress() => Error.Ok;
    /// <summary>
    /// Does nothing here, unlike Godot, which converts the pixel data to the given format.
    /// </summary>
    public void Convert(Format format) { }

    // Nearest-pixel resampling whatever the interpolation asked for.
    public void Resize(int width, int height, Interpolation interpolation = Interpolation.Bilinear)
    {
        var pixels = new Color[width * height];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                pixels[y * width + x] = _pixels.Length == 0 ? default : GetPixel(x * _width / width, y * _height / height);
        (_width, _height, _pixels) = (width, height, pixels);
    }

    // Nothing is rendered, so nothing is written.
    public Error SavePng(string path) => Error.Ok;
}

public partial class Gradient : Resource
{
    public Color[] Colors { get; set; } = { new Color(0, 0, 0), new Color(1, 1, 1) };
    public float[] Offsets { get; set; } = { 0f, 1f };
    public void SetColor(int point, Color color) => Colors[point] = color;
}

public partial class GradientTexture1D : Texture2D
{
    public Gradient Gradient { get; set; }
}

public partial class GradientTexture2D : Texture2D
{
    public enum FillEnum : long { Linear = 0, Radial = 1 }

    public FillEnum Fill { get; set; }
    public Vector2 FillFrom { get; set; }
    public Vector2 FillTo { get; set; } = new Vector2(1, 0);
    public Gradient Gradient { get; set; }
    public int Height { get; set; } = 64;
    public int Width { get; set; } = 64;
}

public partial class Curve : Resource
{
    public enum TangentMode : long { Free = 0 }

    private int _pointCount;

    /// <summary>
    /// Only counts points here. Godot stores the point, keeps points sorted by x and returns its
    /// index, which can differ from this count.
    /// </summary>
    public int AddPoint(Vector2 position, float leftTangent = 0, float rightTangent = 0, TangentMode leftMode = TangentMode.Free, TangentMode rightMode = TangentMode.Free)
        => _pointCount++;
}

public partial class CurveTexture : Texture2D
{
    public Curve Curve { get; set; }
}

public partial class Noise : Resource
{
    // Only textures read noise here, and nothing is drawn.
    public float GetNoise2D(float x, float y) => 0f;
}

public partial class FastNoiseLite : Noise
{
    public float Frequency { get; set; } = 0.01f;
    public int Seed { get; set; }
}
