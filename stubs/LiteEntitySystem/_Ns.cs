namespace LiteEntitySystem { internal class _Ns {} }
namespace LiteEntitySystem.Internal { internal class _Ns {} }
namespace LiteEntitySystem.Extensions { internal class _Ns {} }
namespace LiteEntitySystem.Transport { internal class _Ns {} }
namespace LiteEntitySystem.Collections { internal class _Ns {} }
