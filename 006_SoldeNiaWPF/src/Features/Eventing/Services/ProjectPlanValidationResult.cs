/*
 * Gathers error messages and counts the result as valid exactly when none were added.
 */
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Features.Recording.Models;

namespace SoldeNia.WPF.Features.Eventing.Services
{
    public sealed class ProjectPlanValidationResult
    {
        public List<string> Errors { get; } = [];
        public bool IsValid => Errors.Count == 0;
    }
}
