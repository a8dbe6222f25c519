/*
 * Chooses between two presentation timelines, stored in a single byte.
 */
namespace EvreLor.Gameplay;

public enum PresentationTimeline : byte
{
    BufferedRemote = 0,
    EstimatedLocal = 1
}
