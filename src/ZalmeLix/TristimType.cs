namespace ZalmeLix
{
/// <summary>
/// Tristimulus plane (X, Y or Z) that a measurement was made in.
/// </summary>
public enum TristimType
{
    X,
    Y,
    Z
}
}
