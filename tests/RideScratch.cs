using System;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

public class RideScratch
{
    readonly ITestOutputHelper o;
    public RideScratch(ITestOutputHelper o) { this.o = o; }

    [Fact]
    public void Scratch()
    {
        var p = Session.StartLevel();
        o.WriteLine($"t {Time.time} locked {p.State.LockedUntil} ground {p.IsOnGround} y {p.Body.transform.position.y}");
        Session.Run("hold Accel 1", "frames 60", "hold Jump 1", "frames 2", "release Jump");
        for (int i = 0; i < 80; i++)
        {
            if (i == 3) Session.Run("hold TiltForward 1");
            if (i == 25) Session.Run("release TiltForward");
            Session.Run("frames 1");
            o.WriteLine($"{i} t {Time.time:F3} y {p.Body.transform.position.y:F2} g {p.IsFrontOnGround}/{p.IsRearOnGround} fwd {p.Body.transform.forward} max {p.State.TrickMaxRotation:F0} touch {p.State.LastGroundTouchAfterTrick:F2} dust {EffectsManager.Instance.RearWheelParticles.emission.enabled} rpm {p.RpmRTCP.GetValue(p.Body.gameObject)} v {p.Body.linearVelocity}");
        }
    }
}
