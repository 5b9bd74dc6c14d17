/*
 * Blends each tracked character's bones between the samples at or before two simulation frames and
 * writes them into the actor's skinning. It uses the same Pick as the camera, so a cut or a lone
 * sample is handled the same way. Each track caches its actor, skinning object, skeleton length
 * and output array, and refreshes each of them only when it goes stale.
 */
using VRageMath;
using MyIDTracker = VRage.Render.Scene.MyIDTracker<VRage.Render.Scene.MyActor>;

namespace SpaceEngineers.HighFPSFix.Interpolation
{
    internal static partial class SceneInterpolator
    {
        /// <summary>Writes blended bones into each tracked character's skinning.</summary>
        private static unsafe void ApplyCharacters(long seqA, long seqB, double alpha)
        {
            foreach (var track in s_characters.Values)
            {
                var samples = track.Samples;
                if (!Pick(samples, seqA, seqB, alpha, out var indexA, out var indexB, out var weight))
                    continue;

                var actor = track.Actor;
                // The cached actor is reused only while it is alive and still carries the track's
                // ID. Otherwise it is looked up again, and a null result is stored, so the next
                // draw looks it up again.
                if (actor == null || actor.IsDestroyed || actor.ID != track.Id)
                {
                    actor = MyIDTracker.FindByID(track.Id);
                    track.Actor = actor;
                }
                if (actor == null)
                    continue;
                // The skeleton's length is read once per skinning object, by reflection.
                var skinning = RenderAccess.GetSkinning(actor);
                if (skinning == null)
                    continue;
                if (!ReferenceEquals(skinning, track.Skinning))
                {
                    track.Skinning = skinning;
                    track.SkeletonLength = RenderAccess.SkeletonLength(skinning);
                }

                var older = samples.At(indexA);
                var newer = samples.At(indexB);
                // A sample whose bone count differs from the skeleton, or from the other sample,
                // skips this character for this draw and leaves its bones untouched.
                if (newer.Length != track.SkeletonLength || older.Length != newer.Length)
                    continue;
                // The output array is reused across draws and is reallocated only when the bone
                // count changes.
                if (track.Output == null || track.Output.Length != newer.Length)
                    track.Output = new Matrix[newer.Length];
                for (var i = 0; i < newer.Length; i++)
                {
                    // A bone that jumped shows its older pose unblended.
                    var t = Pose.Continuous(ref older[i], ref newer[i], BoneCutDistance) ? weight : 0.0;
                    Pose.Blend(ref older[i], ref newer[i], t, out var bone);
                    track.Output[i] = bone;
                }
                RenderAccess.SetAnimationBones(skinning, track.Output, s_noDecals);
                s_characterApplies++;
            }
        }
    }
}
