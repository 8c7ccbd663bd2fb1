/*
 * Holds the result of a world-space visibility check: whether the item is culled, its distance
 * scale and its alpha.
 */
namespace EffectTimer.Core;

public readonly struct WorldVisibilityResult
{
    public bool IsCulled { get; }
    public float DistanceScale { get; }
    public float Alpha { get; }

    public WorldVisibilityResult(bool isCulled, float distanceScale, float alpha)
    {
        IsCulled = isCulled;
        DistanceScale = distanceScale;
        Alpha = alpha;
    }

    public static readonly WorldVisibilityResult Culled = new WorldVisibilityResult(true, 0f, 0f);
}
