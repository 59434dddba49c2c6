/*
 * One subtitle cue: sequence number, start, duration and text.
 */
namespace Core
{
    public interface ISubtitle
    {
        int SN { get; } 
        double Duration { get; }
        double Start { get; }
        string Subtitle { get; }
    }
}
