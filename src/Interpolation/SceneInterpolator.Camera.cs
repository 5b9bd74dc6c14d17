using VRageMath;
using SpaceEngineers.HighFPSFix.MouseLook;

namespace SpaceEngineers.HighFPSFix.Interpolation
{
    internal static partial class SceneInterpolator
    {
        /// <summary>
        /// Sends the blended camera, turned by the mouse lead when there is one. Without a camera
        /// sample nothing is sent.
        /// </summary>
        private static unsafe void ApplyCamera(long seqA, long seqB, double alpha, double elapsedSinceDraw,
            out Vector3D shown, out Vector3D shownForward)
        {
            shown = shownForward = new Vector3D();
            if (!Pick(s_camera, seqA, seqB, alpha, out var indexA, out var indexB, out var weight))
                return;
            ref var a = ref s_camera.At(indexA);
            ref var b = ref s_camera.At(indexB);
            Pose.Blend(ref a.World, ref b.World, weight, out var world);
            var position = a.Position + (b.Position - a.Position) * weight;

            CopyCamera(b.Message, s_cameraMessage);
            s_cameraMessage.FOV = (float)(a.Fov + (b.Fov - a.Fov) * weight);
            s_cameraMessage.FOVForSkybox = (float)(a.FovForSkybox + (b.FovForSkybox - a.FovForSkybox) * weight);
            s_lastCameraSeqShown = s_camera.SeqAt(indexB);

            if (s_mouseLookOn && MouseLead.Lead(seqA, seqB, weight, s_readX, s_readY, elapsedSinceDraw,
                    out var yaw, out var pitch, out var up, out var owners))
            {
                s_leadYaw = yaw;
                s_leadPitch = pitch;
                s_leadOwners = owners;
                s_leadRotation = LookMath.LeadRotation(world.Right, up, yaw, pitch);
                s_leadPivot = position;
                s_leadDraws++;
                // With MouseLookApply off the lead is only measured and traced.
                if (s_mouseLookApply)
                {
                    s_leadActive = true;
                    world = LookMath.RotateAbout(ref world, ref s_leadRotation, s_leadPivot);
                }
            }

            s_cameraMessage.ViewMatrix = MatrixD.Invert(world);
            s_cameraMessage.CameraPosition = position;
            RenderAccess.SetupCameraMatrices(s_cameraMessage);
            shown = position;
            shownForward = world.Forward;
        }

        /// <summary>
        /// The samples at or before the two frames and the newer one's weight, as ApplyObjects
        /// picks them: a cut between them shows the older unblended, a lone sample itself.
        /// </summary>
        private static bool Pick<T>(SampleRing<T> samples, long seqA, long seqB, double alpha,
            out int indexA, out int indexB, out double weight)
        {
            indexB = samples.IndexAt(seqB);
            indexA = samples.IndexAt(seqA);
            if (indexA < 0)
                indexA = indexB;
            weight = indexA != indexB && samples.CutBetween(indexA, indexB) ? 0.0 : (indexA == indexB ? 1.0 : alpha);
            return indexB >= 0;
        }
    }
}
