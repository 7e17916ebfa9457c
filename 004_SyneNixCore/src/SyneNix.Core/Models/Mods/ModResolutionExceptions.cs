/*
 * Exception that keeps the resolution problems and builds its message from each problem's name and
 * reason, joined with " | ".
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SyneNix.Core.Models.Mods;

public sealed class ModInstallException(IReadOnlyList<ModResolutionProblem> problems) : Exception(
    "Не удалось установить зависимости. " +
    string.Join(" | ", problems.Select(problem => $"{problem.Name} — {problem.Reason}")))
{
    public IReadOnlyList<ModResolutionProblem> Problems { get; } = problems;
}
