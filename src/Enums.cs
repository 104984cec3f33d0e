namespace CustomStorage
{
    internal enum ChestType
    {
        Wood,
        Reinforced,
        BlackMetal,
        Barrel,
        Personal,
        Grausten,
    }

    internal enum FrameStyle
    {
        Wood,
        Ashwood,
        None,
    }

    /// <summary>
    /// BackToBack and FaceToFace describe pairs of chests rather than a single direction.
    /// </summary>
    internal enum ChestFacing
    {
        Front,
        Right,
        Back,
        Left,
        BackToBack,
        FaceToFace,
    }

    internal enum FacingPattern
    {
        AllSame,
        AlternateRows,
        AlternateColumns,
        Checkerboard,
    }

    /// <summary>
    /// Which side of a rack stays in place when an upgrade changes its width.
    /// </summary>
    internal enum UpgradeAnchor
    {
        Left,
        Center,
        Right,
    }
}
