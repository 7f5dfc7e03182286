namespace AX;

/// <summary>AX 데스크톱 도구들이 쓰는 자동화 기준 화면 좌표 사각형</summary>
public readonly record struct ScreenRegion(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Either side under 16 counts as invalid, including zero and negative sizes.
    /// </summary>
    public bool IsValid => Width >= 16 && Height >= 16;
}
