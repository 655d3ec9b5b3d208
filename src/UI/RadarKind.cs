/*
 * Six radar kinds; PointOfInterest is zero, so it is the default value.
 */
namespace CortexZero.UI;

public enum RadarKind
{
    PointOfInterest,
    Squad,
    Hostile,
    Vip,
    Extraction,
    Incoming,
}
