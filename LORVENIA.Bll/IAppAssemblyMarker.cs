namespace LORVENIA.Bll;

/// <summary>
/// Marks this assembly for MediatR's handler scan.
/// </summary>
public interface IAppAssemblyMarker;
