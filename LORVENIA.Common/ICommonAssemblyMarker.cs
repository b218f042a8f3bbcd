namespace LORVENIA.Common;

/// <summary>
/// Marks this assembly for MediatR's handler scan.
/// </summary>
public interface ICommonAssemblyMarker;
