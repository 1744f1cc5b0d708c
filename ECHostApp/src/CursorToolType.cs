/*
 * Lists the cursor tool kinds, from None through DifferentialCursor.
 */
namespace ECHostApp
{
    public enum CursorToolType
    {
        None,
        StandardCursor,
        SingleCursor,
        DoubleCursor,
        DifferentialCursor
    }
}
