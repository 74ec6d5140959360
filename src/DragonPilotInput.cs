/*
 * Plain data struct holding one frame of pilot controls for the mount: flags for thrust, brake,
 * sprint and attack moves, steering axes, and optional heading and plunge-target vectors.
 */
using BepInEx.Configuration;
using UnityEngine;


namespace DragonLord
{
    public struct DragonPilotInput
    {
        public bool thrust;
        public bool brake;
        public float yaw;
        public float vertical;
        public float pitch;
        public bool sprint;
        public bool hasHeading;
        public Vector3 heading;
        public bool faceHeading;
        public float speedScale;
        public float reverse;
        public bool attackRun;
        public bool plunge;
        public Vector3 plungeTarget;
    }
}
