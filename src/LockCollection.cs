/*
 * Guid-keyed dictionary of locks, adding no behaviour to ILockCollection.
 */
using System;
using System.Collections.Generic;

using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services {
  class LockCollection : Dictionary<Guid, ILock>, ILockCollection {
  }
}
