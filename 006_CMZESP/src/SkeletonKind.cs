/*
 * Defines an enum with exactly two skeleton categories: humanoid and quadruped.
 */
namespace CMZESP
{
    public enum SkeletonKind { Humanoid, Quadruped }
}
