/*
 * Enumerations of toy casts, effect kinds and the particle shapes that ToyPaint.Draw switches on.
 */
namespace CompanionDock;

public enum ToyCast { Shield, Strike, NovaCast, CometJump, BirdMissiles, CatAssist, Pack }

public enum ToyFx { Music, Arcade, Bell, Drawer, Strike, Poof, Sawdust }

public enum ToyShape { Glow, Ring, Arc, Spark, Star, Note, Pixel, Coin, Card, Bar, Score }
