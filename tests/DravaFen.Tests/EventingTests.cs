/*
 * Exercises the eventing feature against a real project folder in a temporary directory. Events
 * and inspection categories are written through one ProjectContext and read back by a second
 * context opened on the same folder. EventsService is driven both with and without an open
 * project. The project plan tree is built, validated, exported to a spreadsheet and imported back,
 * then created and deleted on disk. Inspector web routes are queried over HTTP on loopback. xUnit
 * builds a new instance for each test, so each test gets its own temporary folder, and Dispose
 * deletes it recursively.
 */
using SoldeNia.WPF.Features.Eventing.Models;
using SoldeNia.WPF.Features.Eventing.Services;
using SoldeNia.WPF.Shared.Projects;
using SoldeNia.WPF.Shared.Projects.Persistence;
using Xunit;

namespace DravaFen.Tests;

public sealed class EventingTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a uniquely named folder under the system temp path, so test
    /// instances never share a project database.
    /// </summary>
    private readonly DirectoryInfo folder = Directory.CreateTempSubdirectory("r7_eventing_");

    /// <summary>
    /// The delete is recursive so the Project subfolder, its database file and any plan folders a
    /// test created go with it.
    /// </summary>
    public void Dispose() => folder.Delete(true);

    /// <summary>
    /// Each call builds a new context on the same Project subfolder. A second call therefore reads
    /// what an earlier context wrote to disk, not state held in memory.
    /// </summary>
    private async Task<ProjectContext> OpenProjectAsync()
    {
        // As the program: the context opens the folder through the stores factory it is given.
        var context = new ProjectContext(new ProjectStoresFactory());
        // InitializeAsync must finish before Events or InspectionEvents are used.
        // WithNoProjectOpenNothingIsLoadedOrLogged shows what happens to a context that skips this
        // step.
        await context.InitializeAsync(new DirectoryInfo(Path.Combine(folder.FullName, "Project")));
        return context;
    }

    [Fact]
    public async Task AnEventStoredInTheProjectIsReadBackFromItsDatabaseFile()
    {
        var timestamp = new DateTimeOffset(2025, 5, 3, 14, 5, 9, TimeSpan.FromHours(2));
        var context = await OpenProjectAsync();
        // AddAsync returns the stored record, and its Id is the key the reopened context must
        // return.
        var saved = await context.Events.AddAsync(new EventRecord(timestamp, "Anomaly / Issue", "Corrosion", Severity.Medium, "pitting", "Site\\Leg A"));

        // This is a separate context, so the read goes through the database file rather than
        // through the first context's objects.
        var reopened = await OpenProjectAsync();
        var read = Assert.Single(await reopened.Events.GetAllAsync());

        // The file name comes from the factory's constant, so this check follows the factory if
        // that name changes.
        Assert.True(File.Exists(Path.Combine(folder.FullName, "Project", ProjectStoresFactory.DatabaseFileName)));
        Assert.Equal(saved.Id, read.Id);
        Assert.Equal(timestamp, read.Timestamp);
        // Comparing tuples checks all five fields in one assertion, and a failure shows every
        // field of both sides.
        Assert.Equal(("Anomaly / Issue", "Corrosion", Severity.Medium, "pitting", "Site\\Leg A"),
            (read.Category, read.EventName, read.Severity, read.Data, read.ProjectPlanItem));
    }

    [Fact]
    public async Task EventsServiceLogsUnderTheCategoryOfTheEventAndThePlanItem()
    {
        var context = await OpenProjectAsync();
        // The plan item is supplied as a function, not a value. Both events logged below are
        // stamped with what it returns.
        var service = new EventsService(context) { ProjectPlanItem = () => "Site\\Leg B" };
        await service.LoadAsync();

        // A new project gets the built-in categories, stored in it.
        Assert.Equal(InspectionEventDefaults.Create().Select(c => c.Name), (await context.InspectionEvents.GetCategoriesAsync()).Select(c => c.Name));

        // The category is passed empty, and the service fills it from the catalogue, where
        // Corrosion sits under "Anomaly / Issue".
        await service.LogEventAsync(DateTimeOffset.Now, string.Empty, "Corrosion", Severity.Low, "note");
        // An event name found in no category is still stored; it gets an empty category rather
        // than being rejected.
        await service.LogEventAsync(DateTimeOffset.Now, string.Empty, "Not a catalogue event", Severity.Low, "");

        var stored = await context.Events.GetAllAsync();
        // The expected list relies on GetAllAsync returning the events in the order they were
        // logged.
        Assert.Equal(["Anomaly / Issue", ""], stored.Select(e => e.Category));
        Assert.All(stored, e => Assert.Equal("Site\\Leg B", e.ProjectPlanItem));
    }

    [Fact]
    public async Task WithNoProjectOpenNothingIsLoadedOrLogged()
    {
        // InitializeAsync is never called on this context, so no project is open.
        var service = new EventsService(new ProjectContext(new ProjectStoresFactory()));

        // The method group is passed so ThrowsAsync invokes LoadAsync itself and captures the
        // exception.
        await Assert.ThrowsAsync<InvalidOperationException>(service.LoadAsync);
        // Logging does not throw without a project: it returns null, and the service's own Events
        // list stays empty.
        Assert.Null(await service.LogEventAsync(DateTimeOffset.Now, "Camera", "Obscured Target", Severity.Low, ""));
        Assert.Empty(service.Events);
    }

    [Fact]
    public async Task CategoriesThatFailToSaveLeaveTheStoredOnesInPlace()
    {
        var context = await OpenProjectAsync();
        // Loading seeds the default categories, so there are stored rows for the failing save to
        // leave untouched.
        await new EventsService(context).LoadAsync();

        // Category names are unique in the database, so this save fails after the old rows are deleted.
        var twice = new[] { new InspectionEventCategory { Name = "Camera" }, new InspectionEventCategory { Name = "Camera" } };
        await Assert.ThrowsAsync<Microsoft.EntityFrameworkCore.DbUpdateException>(() => context.InspectionEvents.SaveCategoriesAsync(twice));

        // The same default names are still stored after the failed save, so the deletion was
        // undone together with the failing insert.
        Assert.Equal(InspectionEventDefaults.Create().Select(c => c.Name), (await context.InspectionEvents.GetCategoriesAsync()).Select(c => c.Name));
    }

    [Fact]
    public async Task UpdatingAnEventThatWasNeverStoredFails()
    {
        var context = await OpenProjectAsync();
        // This record is never passed to AddAsync, so no stored row matches it for UpdateAsync.
        var unsaved = new EventRecord(DateTimeOffset.Now, "Camera", "Obscured Target", Severity.Low, "");

        await Assert.ThrowsAsync<InvalidOperationException>(() => context.Events.UpdateAsync(unsaved));
    }

    /// <summary>
    /// Paths use "/" between levels. For example, Plan("Leg A/Anodes", "Leg B") gives a root
    /// holding Leg A (with Anodes under it) and Leg B. A repeated prefix reuses the node already
    /// made, so Leg A appears only once.
    /// </summary>
    private DirectoryNode Plan(params string[] paths)
    {
        // Builds the plan as the import does: nodes under the root, children cleared of what is on disk.
        var root = new DirectoryNode(folder);
        root.Children.Clear();
        foreach (var path in paths)
        {
            var parent = root;
            foreach (var name in path.Split('/'))
            {
                // The name comparison is exact and case-sensitive, so a sibling differing only in
                // case would become a separate node.
                var node = parent.Children.FirstOrDefault(c => c.Name == name);
                if (node is null)
                {
                    // The path is built under the parent's path and does not have to exist on
                    // disk.
                    node = new DirectoryNode(new DirectoryInfo(Path.Combine(parent.Directory.FullName, name)));
                    node.Children.Clear();
                    parent.Children.Add(node);
                }

                parent = node;
            }
        }

        return root;
    }

    [Fact]
    public void AValidPlanPassesAndEachBrokenRuleIsReported()
    {
        var validator = new DirectoryTreeImportValidator();

        // Two top-level nodes and one child, all short and all under the root, give no errors.
        Assert.True(validator.Validate(Plan("Leg A/Anodes", "Leg B").Children, folder.FullName).IsValid);

        // 250 characters, added to the temp folder path and "Leg A", pass the 260-character limit
        // the validator reports.
        var tooLong = new string('x', 250);
        var broken = Plan("Leg A/" + tooLong, "Leg B");
        // This name differs from "Leg B" only by case, yet it produces the "more than once" error.
        broken.Children.Add(new DirectoryNode(new DirectoryInfo(Path.Combine(folder.FullName, "leg b"))));
        // GetTempPath()/elsewhere is a sibling of the test folder, not a folder inside it, so it
        // lies outside the project root.
        broken.Children.Add(new DirectoryNode(new DirectoryInfo(Path.Combine(Path.GetTempPath(), "elsewhere"))));

        // A single Validate call returns all three errors, not just the first it finds.
        var result = validator.Validate(broken.Children, folder.FullName);

        Assert.False(result.IsValid);
        Assert.Contains(result.Errors, e => e.Contains("exceeds 260"));
        Assert.Contains(result.Errors, e => e.Contains("more than once"));
        Assert.Contains(result.Errors, e => e.Contains("outside the project root"));
    }

    [Fact]
    public void AnExportedPlanImportsBackAsTheSameTreeAndCreatesItsFolders()
    {
        var service = new DirectoryTreeExcelService();
        var file = Path.Combine(folder.FullName, "Project Plan.xlsx");
        // Leg A has two children, so the round trip has to keep the nesting, not only the top
        // level.
        service.Export(file, Plan("Leg A/Anodes", "Leg A/Clamps", "Leg B").Children);

        var target = Directory.CreateDirectory(Path.Combine(folder.FullName, "Imported"));
        // The imported nodes sit under the new target root, which is why the validator accepts
        // them against that root.
        var imported = service.ImportValidated(file, target.FullName);

        Assert.Equal(["Leg A", "Leg B"], imported.Select(n => n.Name));
        Assert.Equal(["Anodes", "Clamps"], imported[0].Children.Select(n => n.Name));
        Assert.True(new DirectoryTreeImportValidator().Validate(imported, target.FullName).IsValid);

        // CreateDirectoriesFromPlan is static and is called once per top-level node. The check
        // below shows it also creates the node's children.
        foreach (var node in imported)
        {
            DirectoryTreeExcelService.CreateDirectoriesFromPlan(node);
        }

        Assert.True(Directory.Exists(Path.Combine(target.FullName, "Leg A", "Clamps")));
    }

    [Fact]
    public async Task TheInspectorApiAnswersAnEventsStoredDataAndCsv()
    {
        var events = new EventsService(await OpenProjectAsync());
        await events.LoadAsync();
        // The answer's Timestamp shows the time 14:05:09 as 140509.000, hours, minutes, seconds
        // and milliseconds with no separators.
        var taken = new DateTimeOffset(2025, 5, 3, 14, 5, 9, TimeSpan.Zero);
        var stored = await events.LogEventAsync(taken, string.Empty, "Corrosion", Severity.Low, "pitting");
        // A second event with another name checks that the route returns only the event named in
        // the path.
        await events.LogEventAsync(taken, string.Empty, "Anode", Severity.Low, "intact");
        // The constructor's other services load WPF, which the test host lacks, so the two that
        // these routes read are set into a bare instance.
        var inspector = (DravaFen.Features.Inspector.InspectorService)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(DravaFen.Features.Inspector.InspectorService));
        // These strings must match the private field names. If either is renamed, GetField returns
        // null and the "!" lets a NullReferenceException follow.
        foreach (var (field, value) in new (string, object)[] { ("eventsService", events), ("timeSourceService", new SoldeNia.WPF.Shared.TimeSource.PCTimeSource()) })
        {
            typeof(DravaFen.Features.Inspector.InspectorService).GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(inspector, value);
        }

        // As ViewModelLocator.WebServices serves /api/inspector on 13000, on a free port of 127.0.0.1.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        using var server = new EmbedIO.WebServer(o => o.WithUrlPrefix($"http://127.0.0.1:{port}").WithMode(EmbedIO.HttpListenerMode.EmbedIO));
        server.WithWebApi("/api/inspector", m => m.WithController(() => new DravaFen.Features.Inspector.RestInspectorController(inspector)));
        // RunAsync is not awaited, so the server keeps serving while the client calls it; the
        // using declaration disposes it at the end of the test.
        _ = server.RunAsync();

        // The ten-second timeout makes the test fail, rather than hang, if the server never
        // answers.
        using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        var info = await client.GetStringAsync($"http://127.0.0.1:{port}/api/inspector/events/Corrosion");
        // The csv route takes the same event name with /csv added.
        var csv = await client.GetStringAsync($"http://127.0.0.1:{port}/api/inspector/events/Corrosion/csv");

        Assert.Equal(new Dictionary<string, string> { ["Timestamp"] = "2025-05-03 140509.000", ["Data"] = "pitting" }, System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(info));
        // The csv route answers with the record's ToString text, encoded as a JSON string.
        Assert.Equal(stored!.ToString(), System.Text.Json.JsonSerializer.Deserialize<string>(csv));
    }

    /// <summary>
    /// It does nothing: the event accessors are empty and the method returns a completed task. This
    /// is enough to construct ProjectPlanVM in a test.
    /// </summary>
    private sealed class InspectionDirectory : SoldeNia.WPF.Features.Eventing.Interfaces.IInspectionDirectoryService
    {
        public event EventHandler<SoldeNia.WPF.Features.Recording.RecordingStates> RecordingStateChanged { add { } remove { } }
        public event EventHandler<DirectoryInfo> DirectorySet { add { } remove { } }
        public Task SetInspectionDirectoryAsync(string directory) => Task.CompletedTask;
    }

    [Fact]
    public void ADirectoryDeletedFromThePlanIsRemovedFromDiskAndFromTheTree()
    {
        // Riser A gets a Clamps child, so the delete has to remove a folder that is not empty.
        var riser = Directory.CreateDirectory(Path.Combine(folder.FullName, "Riser A", "Clamps")).Parent!;
        var plan = new SoldeNia.WPF.Features.Eventing.ViewModels.ProjectPlanVM(new InspectionDirectory(), null!);
        // This node is built on the real test folder, so its children come from disk and include
        // Riser A.
        var root = new DirectoryNode(folder);
        plan.RootNodes.Add(root);

        // DeleteDirectoryCmd is a WPF command, so the method it runs is called.
        typeof(SoldeNia.WPF.Features.Eventing.ViewModels.ProjectPlanVM).GetMethod("DeleteDirectory", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(plan, [root.Children.Single(c => c.Directory.FullName == riser.FullName)]);

        // Both the folder on disk and its node in the tree must be gone.
        Assert.False(Directory.Exists(riser.FullName));
        Assert.DoesNotContain(root.Children, c => c.Directory.FullName == riser.FullName);
    }

    [Fact]
    public void AnEmptyPlanSheetIsRejected()
    {
        var file = Path.Combine(folder.FullName, "Empty.xlsx");
        // The workbook has a ProjectPlan sheet with no cells at all.
        using (var package = new OfficeOpenXml.ExcelPackage())
        {
            package.Workbook.Worksheets.Add("ProjectPlan");
            package.SaveAs(new FileInfo(file));
        }

        // ImportValidated throws with this exact message, which the next assertion checks word for
        // word.
        var error = Assert.Throws<InvalidOperationException>(() => new DirectoryTreeExcelService().ImportValidated(file, folder.FullName));
        Assert.Equal("The worksheet is empty.", error.Message);
    }
}
