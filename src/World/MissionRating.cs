using Godot;

namespace CortexZero.World;

// A mission grade from how it was played: no alarm and nobody killed is a ghost run, no alarm is
// clean, anything else is loud and earns no bonus.
public static class MissionRating
{
    public enum Grade { Ghost, Clean, Loud }

    public static Grade Of(int alarms, int kills)
    {
        // An alarm outranks kills, and kills only matter when no alarm was raised. For example, 0
        // alarms and 2 kills is Clean and earns 500.
        if (alarms > 0)
        {
            return Grade.Loud;
        }
        return kills > 0 ? Grade.Clean : Grade.Ghost;
    }

    public static int Bonus(Grade grade) => grade == Grade.Ghost ? 750 : grade == Grade.Clean ? 500 : 0;

    public static string Describe(Grade grade) => grade switch
    {
        Grade.Ghost => "GHOST  ·  no alarm, nobody killed",
        Grade.Clean => "CLEAN  ·  no alarm raised",
        _ => "LOUD  ·  they knew you were there",
    };
}
