// Game stand-in: the footstep sound of a ground type (its type, SoundItem, is the sound system's).
public partial class SoundMapEntry
{
    public SoundItem Sound_;
}
