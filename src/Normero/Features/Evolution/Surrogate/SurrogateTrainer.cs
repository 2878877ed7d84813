using System;
using System.Collections.Generic;
using Normero.Core.Infrastructure.Services;
using Normero.Features.Evolution.Interop;

namespace Normero.Features.Evolution.Surrogate;

/// <summary>
/// Fits a small fully connected network (input → hidden1 → hidden2 → output, ReLU hidden layers,
/// linear output) that maps normalised genes to fitness values, from ground-truth samples
/// collected during evolution. Training runs on the CPU; <see cref="UploadToGpu"/> hands the
/// fitted weights to the native evolver when it is available.
/// </summary>
public class SurrogateTrainer
{
    /// <summary>Only the most recent samples are kept, as in the engine's SurrogateTrainingSize.</summary>
    private const int MaxSamples = 500;
    private const int MinSamples = 8;
    private const int Epochs = 200;
    private const int BatchSize = 32;
    private const float LearningRate = 1e-3f;
    private const float Beta1 = 0.9f, Beta2 = 0.999f, Epsilon = 1e-8f;

    private readonly int _inputDim, _outputDim, _hidden1, _hidden2;
    private readonly List<(float[] inputs, float[] outputs)> _samples = new();
    private readonly object _lock = new();
    private readonly Random _rng = new(12345);

    // Layer weights are row-major [out, in], each followed by its bias vector.
    private readonly float[] _w1, _b1, _w2, _b2, _w3, _b3;

    public SurrogateTrainer(int inputDim, int outputDim, int hidden1, int hidden2)
    {
        _inputDim = inputDim;
        _outputDim = outputDim;
        _hidden1 = hidden1;
        _hidden2 = hidden2;
        _w1 = InitWeights(hidden1, inputDim); _b1 = new float[hidden1];
        _w2 = InitWeights(hidden2, hidden1); _b2 = new float[hidden2];
        _w3 = InitWeights(outputDim, hidden2); _b3 = new float[outputDim];
    }

    /// <summary>True once <see cref="Train"/> has succeeded at least once.</summary>
    public bool IsTrained { get; private set; }

    public int SampleCount { get { lock (_lock) return _samples.Count; } }

    /// <summary>
    /// Adds one ground-truth sample. Samples whose sizes do not match the network are skipped.
    /// </summary>
    public void AddSample(float[] inputs, float[] outputs)
    {
        if (inputs == null || outputs == null || inputs.Length != _inputDim || outputs.Length != _outputDim)
            return;
        lock (_lock)
        {
            _samples.Add(((float[])inputs.Clone(), (float[])outputs.Clone()));
            if (_samples.Count > MaxSamples)
                _samples.RemoveRange(0, _samples.Count - MaxSamples);
        }
    }

    /// <summary>
    /// Fits the network on the collected samples with mini-batch Adam on the mean squared error.
    /// Returns the final mean squared error over all samples, or -1 when there are too few
    /// samples to train.
    /// </summary>
    public float Train()
    {
        List<(float[] inputs, float[] outputs)> data;
        lock (_lock) data = new List<(float[], float[])>(_samples);
        if (data.Count < MinSamples) return -1f;

        var p = new[] { _w1, _b1, _w2, _b2, _w3, _b3 };
        var grads = new float[p.Length][];
        var m = new float[p.Length][];
        var v = new float[p.Length][];
        for (int k = 0; k < p.Length; k++)
        {
            grads[k] = new float[p[k].Length];
            m[k] = new float[p[k].Length];
            v[k] = new float[p[k].Length];
        }

        var h1 = new float[_hidden1];
        var h2 = new float[_hidden2];
        var y = new float[_outputDim];
        var d3 = new float[_outputDim];
        var d2 = new float[_hidden2];
        var d1 = new float[_hidden1];
        var order = new int[data.Count];
        for (int i = 0; i < order.Length; i++) order[i] = i;
        int step = 0;

        for (int epoch = 0; epoch < Epochs; epoch++)
        {
            for (int i = order.Length - 1; i > 0; i--)
            {
                int j = _rng.Next(i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }

            for (int start = 0; start < order.Length; start += BatchSize)
            {
                int end = Math.Min(start + BatchSize, order.Length);
                foreach (var g in grads) Array.Clear(g);

                for (int s = start; s < end; s++)
                {
                    var (x, t) = data[order[s]];
                    Forward(x, h1, h2, y);

                    for (int o = 0; o < _outputDim; o++) d3[o] = 2f * (y[o] - t[o]) / _outputDim;
                    Backward(d3, h2, _w3, grads[4], grads[5], d2, _hidden2);
                    for (int a = 0; a < _hidden2; a++) if (h2[a] <= 0f) d2[a] = 0f;
                    Backward(d2, h1, _w2, grads[2], grads[3], d1, _hidden1);
                    for (int a = 0; a < _hidden1; a++) if (h1[a] <= 0f) d1[a] = 0f;
                    Backward(d1, x, _w1, grads[0], grads[1], null, _inputDim);
                }

                step++;
                float inv = 1f / (end - start);
                float c1 = 1f - MathF.Pow(Beta1, step), c2 = 1f - MathF.Pow(Beta2, step);
                for (int k = 0; k < p.Length; k++)
                {
                    var pk = p[k]; var gk = grads[k]; var mk = m[k]; var vk = v[k];
                    for (int i = 0; i < pk.Length; i++)
                    {
                        float g = gk[i] * inv;
                        mk[i] = Beta1 * mk[i] + (1f - Beta1) * g;
                        vk[i] = Beta2 * vk[i] + (1f - Beta2) * g * g;
                        pk[i] -= LearningRate * (mk[i] / c1) / (MathF.Sqrt(vk[i] / c2) + Epsilon);
                    }
                }
            }
        }

        double loss = 0;
        foreach (var (x, t) in data)
        {
            Forward(x, h1, h2, y);
            for (int o = 0; o < _outputDim; o++) loss += (y[o] - t[o]) * (y[o] - t[o]);
        }
        loss /= data.Count * (double)_outputDim;
        if (double.IsNaN(loss) || double.IsInfinity(loss)) return -1f;

        IsTrained = true;
        return (float)loss;
    }

    /// <summary>
    /// Sends the fitted weights to the native evolver's surrogate (layer order W1, b1, W2, b2,
    /// W3, b3, each weight matrix row-major [out, in]). Without the native evolver the surrogate
    /// stays on the CPU and this only logs.
    /// </summary>
    public void UploadToGpu()
    {
        var lifecycle = EvolverLifecycleManager.Instance;
        if (!lifecycle.IsInitialized) lifecycle.Initialize();
        if (!lifecycle.IsAvailable)
        {
            PanelLogger.LogInfo("SurrogateTrainer: Evolver not available — surrogate kept on CPU.");
            return;
        }

        var weights = new List<float>(_w1.Length + _b1.Length + _w2.Length + _b2.Length + _w3.Length + _b3.Length);
        weights.AddRange(_w1); weights.AddRange(_b1);
        weights.AddRange(_w2); weights.AddRange(_b2);
        weights.AddRange(_w3); weights.AddRange(_b3);

        try
        {
            int status = EvolverNative.Evo_CreateSurrogate(_inputDim, _hidden1, _hidden2, _outputDim);
            if (status == 0)
                status = EvolverNative.Evo_UploadSurrogateWeights(weights.ToArray(), weights.Count);
            if (status != 0)
                PanelLogger.LogWarn($"SurrogateTrainer: surrogate upload failed ({status}).");
        }
        catch (Exception ex)
        {
            PanelLogger.LogWarn($"SurrogateTrainer: surrogate upload failed: {ex.Message}");
        }
    }

    private void Forward(float[] x, float[] h1, float[] h2, float[] y)
    {
        Dense(x, _w1, _b1, h1, relu: true);
        Dense(h1, _w2, _b2, h2, relu: true);
        Dense(h2, _w3, _b3, y, relu: false);
    }

    private static void Dense(float[] input, float[] w, float[] b, float[] output, bool relu)
    {
        int n = input.Length;
        for (int o = 0; o < output.Length; o++)
        {
            float sum = b[o];
            int row = o * n;
            for (int i = 0; i < n; i++) sum += w[row + i] * input[i];
            output[o] = relu && sum < 0f ? 0f : sum;
        }
    }

    /// <summary>
    /// Accumulates the weight and bias gradients of one layer from its output delta, and writes
    /// the delta of its input when <paramref name="inputDelta"/> is given.
    /// </summary>
    private static void Backward(float[] delta, float[] input, float[] w, float[] gw, float[] gb, float[]? inputDelta, int n)
    {
        if (inputDelta != null) Array.Clear(inputDelta);
        for (int o = 0; o < delta.Length; o++)
        {
            float d = delta[o];
            gb[o] += d;
            int row = o * n;
            for (int i = 0; i < n; i++)
            {
                gw[row + i] += d * input[i];
                if (inputDelta != null) inputDelta[i] += d * w[row + i];
            }
        }
    }

    private float[] InitWeights(int rows, int cols)
    {
        // He initialisation for the ReLU layers.
        var w = new float[rows * cols];
        double scale = Math.Sqrt(2.0 / Math.Max(1, cols));
        for (int i = 0; i < w.Length; i++)
        {
            double u1 = 1.0 - _rng.NextDouble(), u2 = _rng.NextDouble();
            w[i] = (float)(scale * Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2));
        }
        return w;
    }
}
