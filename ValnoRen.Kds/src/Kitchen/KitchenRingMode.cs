namespace ValnoRen.Kitchen;

/// <summary>Oshxona buyurtmasi paydo bo‘lganda ovozli signal rejimi.</summary>
public enum KitchenRingMode { Once, Continuous }
