/*
 * Stand-in for the System.Drawing types the viewer uses, for machines without the Windows
 * desktop. An icon only carries its size and a font its style: nothing here is ever drawn.
 */
namespace System.Drawing;

public enum FontStyle { Regular = 0, Bold = 1, Italic = 2, Underline = 4, Strikeout = 8 }

public sealed class Font
{
    public Font(Font prototype, FontStyle newStyle)
    {
        Name = prototype.Name;
        Style = newStyle;
    }

    internal Font(string name) => Name = name;

    public string Name { get; }
    public FontStyle Style { get; }
}

public abstract class Image : IDisposable
{
    public void Dispose() { }
}

public sealed class Icon : IDisposable, ICloneable
{
    public Icon(Stream stream, Size size)
    {
        ArgumentNullException.ThrowIfNull(stream);
        Size = size;
    }

    internal Icon(Size size) => Size = size;

    public Size Size { get; }

    public object Clone() => new Icon(Size);

    public void Dispose() { }
}

public static class SystemIcons
{
    public static Icon Application { get; } = new(new Size(32, 32));
}
