/*
 * Five ordered stages, numbered one to five from Preparing.
 */
namespace CyroLix.Engine;
public enum AnalysisStage { Preparing = 1, EstimatingPitch, SegmentingNotes, DetectingBends, PreparingMap }
