using System.Collections.Generic;

namespace Normero.Core.Observability;

/// <summary>
/// Structured payload for ML inference / training / dataset signals. Each call
/// site supplies a dotted <c>EventName</c> (e.g. <c>ml.embed_clip.inference</c>,
/// <c>ml.classifier_train.epoch</c>) plus four flat dictionaries: Inputs,
/// Outputs, Context and Quality.
///
/// Size discipline: inputs SHOULD be dimensions/counts/hyperparameter scalars,
/// never raw tensors. Outputs SHOULD store the dimension of bulky vectors, not
/// the values.
/// </summary>
public sealed record MlPayload(
    string EventName,
    IReadOnlyDictionary<string, object> Inputs,
    IReadOnlyDictionary<string, object> Outputs,
    IReadOnlyDictionary<string, object> Context,
    IReadOnlyDictionary<string, object> Quality);
