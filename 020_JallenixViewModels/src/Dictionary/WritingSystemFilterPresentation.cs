/*
 * Pairs a display name with an optional writing system and its code.
 */
using Jallenix.Models.Writing;

namespace Jallenix.ViewModels.Dictionary;

public sealed record WritingSystemFilterPresentation(string Name, WritingSystem? WritingSystem)
{
    public string? Code => WritingSystem?.Code;
}
