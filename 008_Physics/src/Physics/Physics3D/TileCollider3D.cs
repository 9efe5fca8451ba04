using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;
