using CastleMinerZ.Net;
using ModLoader;
using DNA.Net.GamerServices;
using LogSys = ModLoader.LogSystem;

namespace CMZESP
{
    /// <summary>
    /// Humanoid is the default (zero) value of this enum.
    /// </summary>
    public enum SkeletonKind { Humanoid, Quadruped }
}
