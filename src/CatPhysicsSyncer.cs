using UnityEngine;

namespace PeakCats;

/// <summary>
/// Owner sends the cat's physics state with a raised rotation threshold and
/// at most about 15 sends per second.
/// </summary>
internal class CatPhysicsSyncer : ItemPhysicsSyncer
{
    /// <summary>Never more often than 15 state sends per second (66 ms).</summary>
    private const float MinInterval = 0.066f;
    private float lastSend;

    public override float maxAngleChangePerSecond => 400f;

    public override bool ShouldSendData()
    {
        if (!base.ShouldSendData()) return false;
        // Unscaled time keeps the cap unaffected by Time.timeScale.
        if (Time.unscaledTime - lastSend < MinInterval) return false;
        // Stamped only when a send is approved, so base rejections never push back the next send.
        lastSend = Time.unscaledTime;
        return true;
    }
}
