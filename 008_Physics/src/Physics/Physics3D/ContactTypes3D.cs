using System.Runtime.CompilerServices;
using Lornera.Engine.Core;

namespace Lornera.Engine.Physics.Physics3D;
