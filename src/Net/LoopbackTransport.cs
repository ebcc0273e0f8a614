/*
 * Simulates a network link inside the process. Send gives each packet a random delivery time, and
 * Poll, called repeatedly, hands the packets that are due back through OnPacket as if FakePeer
 * sent them. Unreliable packets may be dropped, and reliable ones are held so they never arrive
 * before an earlier reliable packet. Poll also rolls over the per-second byte counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using UnityEngine;

namespace AtomicropsOnline.Net;

public class LoopbackTransport : ITransport
{
    private struct Pending
    {
        public float DeliverAt;

        public byte[] Data;

        public bool Reliable;
    }

    public float LatencyMs = 150f;

    public float JitterMs = 30f;

    public float LossPercent = 2f;

    private readonly List<Pending> _queue = new List<Pending>();

    private float _lastReliableAt;

    private int _bytesThisSecond;

    private float _secondStart;

    public int Sent { get; private set; }

    public int Dropped { get; private set; }

    public int BytesPerSecond { get; private set; }

    public static readonly CSteamID FakePeer = new CSteamID(new AccountID_t(1u), EUniverse.k_EUniversePublic, EAccountType.k_EAccountTypeIndividual);

    public event Action<CSteamID, byte[], int> OnPacket;

    public bool Send(CSteamID target, byte[] data, int length, bool reliable)
    {
        Sent++;
        _bytesThisSecond += length;
        // Only unreliable packets are dropped, and a dropped packet still reports success, as a
        // real unreliable send would.
        if (!reliable && UnityEngine.Random.value * 100f < LossPercent)
        {
            Dropped++;
            return true;
        }
        // With 150 ms latency and 30 ms jitter the delay falls between 0.12 and 0.18 s; the clamp
        // below keeps it from going negative when jitter exceeds latency.
        float delay = (LatencyMs + UnityEngine.Random.Range(-JitterMs, JitterMs)) / 1000f;
        float deliverAt = Time.unscaledTime + Mathf.Max(0f, delay);
        if (reliable)
        {
            // Each reliable packet is held to at least the previous reliable packet's time, which
            // keeps reliable packets in send order.
            deliverAt = Mathf.Max(deliverAt, _lastReliableAt);
            _lastReliableAt = deliverAt;
        }
        // The data is copied so the caller can reuse its buffer before delivery.
        byte[] copy = new byte[length];
        Buffer.BlockCopy(data, 0, copy, 0, length);
        _queue.Add(new Pending
        {
            DeliverAt = deliverAt,
            Data = copy,
            Reliable = reliable
        });
        return true;
    }

    public void Poll()
    {
        float now = Time.unscaledTime;
        // BytesPerSecond is the total counted over the last window of at least one second, and it
        // changes only when Poll runs.
        if (now - _secondStart >= 1f)
        {
            BytesPerSecond = _bytesThisSecond;
            _bytesThisSecond = 0;
            _secondStart = now;
        }
        List<Pending> due = _queue.FindAll(p => p.DeliverAt <= now);
        _queue.RemoveAll(p => p.DeliverAt <= now);
        // Collected in send order and sorted stably, so packets due at the same time (a reliable
        // one held back to its predecessor's time) keep their order.
        foreach (Pending item in due.OrderBy(p => p.DeliverAt))
        {
            try
            {
                OnPacket?.Invoke(FakePeer, item.Data, item.Data.Length);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"[Loopback] Erro tratando pacote: {ex}");
            }
        }
    }

    public void Close(CSteamID peer)
    {
        _queue.Clear();
    }
}
