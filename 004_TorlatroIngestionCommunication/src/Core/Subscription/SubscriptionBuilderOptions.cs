/*
 * Holds stream builders in the order ForStream created them.
 */
using System.Collections.Generic;

namespace Torlatro.Ingestion.Communication.Core.Subscription;

public class SubscriptionBuilderOptions
{
    public List<StreamSubscriptionBuilder> Streams { get; } = new();
}
