/*
 * Holds the start, continue and end hit particle indices for the engine struct; Reset sets all
 * three to -1.
 */
using TaleWorlds.DotNet;

namespace ShieldsBlockOnBack {
    [EngineStruct("Hit_particle_result_data")]
    internal struct HitParticleResultData
    {
        public int StartHitParticleIndex;
        public int ContinueHitParticleIndex;
        public int EndHitParticleIndex;

        public void Reset()
        {
            StartHitParticleIndex = -1;
            ContinueHitParticleIndex = -1;
            EndHitParticleIndex = -1;
        }
    }
}
