// Stand-in for the game's SplitPlayer: a local player and the character it plays.
public class SplitPlayer
{
    public Character AssignedCharacter { get; set; }
}
