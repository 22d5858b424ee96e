using Obi;

namespace TellaDor.Services.DeformableTerrains
{
    /// <summary>
    /// Emitter shape that generates no distribution of its own: the deformable terrains fill its
    /// distribution with the particles to emit.
    /// </summary>
    public class ObiEmitterShapeBasic : ObiEmitterShape
    {
    }
}
