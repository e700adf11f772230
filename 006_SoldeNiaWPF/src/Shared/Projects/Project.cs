/*
 * Pairs a project's file path with its details. Both are fixed by the constructor, which accepts
 * null for either.
 */
using SoldeNia.WPF.Features.ProjectDetails;

namespace SoldeNia.WPF.Shared.Projects;

public sealed class Project : IProject
{
    public Project(string projectFilePath, ProjectDetails projectDetails)
    {
        ProjectFilePath = projectFilePath;
        ProjectDetails = projectDetails;
    }

    public ProjectDetails ProjectDetails { get; }

    public string ProjectFilePath { get; }
}
