using MessagePack;

namespace Assets.Script
{
    /// <summary>
    /// A player in a hub room: its name and pose, as the hub and its clients exchange them.
    /// </summary>
    [MessagePackObject]
    public class Player
    {
        [Key(0)]
        public string Name { get; set; }
        [Key(1)]
        public float PositionX { get; set; }
        [Key(2)]
        public float PositionY { get; set; }
        [Key(3)]
        public float PositionZ { get; set; }
        [Key(4)]
        public float RotationX { get; set; }
        [Key(5)]
        public float RotationY { get; set; }
        [Key(6)]
        public float RotationZ { get; set; }
        [Key(7)]
        public float RotationW { get; set; }
    }
}
