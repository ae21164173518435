/*
 * Two small state enums; Off and Unknown are their default values.
 */
namespace BridaZo.App.Tools;

public enum TaskState { Off, On, OnElsewhere }

public enum Tri { Unknown, Yes, No }
