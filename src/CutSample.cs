/*
 * Immutable value holding a time, a radius and a miss flag that defaults to false.
 */
namespace HopSlash
{
    public readonly struct CutSample
    {
        public readonly float time, radius;
        public readonly bool miss;
        public CutSample(float time, float radius, bool miss = false)
        {
            this.time = time; this.radius = radius; this.miss = miss;
        }
    }
}
