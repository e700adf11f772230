/*
 * Names each setting that an overlay property can drive on its item. OverlayPropertyTypeAttribute
 * carries one of these values to tie a view model property to its setting.
 */
namespace SymeBex.Overlay.Enums
{
    /// <summary>
    /// What an overlay property sets on the overlay's item in the character generator.
    /// </summary>
    public enum OverlayPropertyTypes
    {
        /// <summary>
        /// No member is given a value, so each one's number is its position from zero: Altitude is
        /// 0, Anchor is 2 and Width is 41. Inserting or reordering members renumbers every member
        /// after them.
        /// </summary>
        Altitude,
        AltitudeLine,
        Anchor,
        BGColor,
        BorderColor,
        BorderThickness,
        DepthLine,
        DepthOutlineColor,
        DepthScale,
        DepthValue,
        FillColor,
        Font,
        FontSize,
        HeadingDegrees,
        Height,
        Logo,
        MaxAltitude,
        MaximumDepth,
        MinAltitude,
        MinimumDepth,
        PiPAr,
        PiPEnabled,
        PiPHeight,
        PiPVideo,
        PiPWidth,
        PiPxOffset,
        PiPyOffset,
        PositionX,
        PositionY,
        Shape,
        SplitAr,
        SplitEnabled,
        SplitOrientation,
        SplitSize,
        SplitVideo,
        StrokeColor,
        StrokeThickness,
        Text,
        TextColor,
        Transparency,
        TurnCounter,
        Width
    }
}
