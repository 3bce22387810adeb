/*
 * Names where plans data came from: the network, a cache, or none.
 */
namespace DravoLix.Core.Licensing.Purchase;

public enum PlansSource { Network, Cache, None }
