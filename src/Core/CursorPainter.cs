namespace WelsaRix.Core;

/// <summary>
/// Paints the mouse pointer into a captured frame.
/// </summary>
public static class CursorPainter
{
    /// <summary>
    /// Draws the pointer where it is on screen when it lies inside the frame's screen bounds.
    /// </summary>
    public static void Draw(Graphics graphics, Rectangle sourceBoundsOnScreen)
    {
        var position = Cursor.Position;
        if (!sourceBoundsOnScreen.Contains(position)) return;
        var cursor = Cursors.Arrow;
        var hotspot = cursor.HotSpot;
        cursor.Draw(graphics, new Rectangle(
            position.X - sourceBoundsOnScreen.X - hotspot.X,
            position.Y - sourceBoundsOnScreen.Y - hotspot.Y,
            cursor.Size.Width,
            cursor.Size.Height));
    }
}
