namespace CortexZero.Combat;

/// <summary>A body that can be in cover; shots at it are reduced by its cover point.</summary>
public interface ICoverUser
{
    CoverPoint CurrentCover { get; }
}
