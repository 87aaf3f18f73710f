using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.Loader;
using System.Text.Json;
using System.Diagnostics;
using System.Net;
using System.Threading.Tasks;
using System.Threading;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.IO;
using System.IO.Compression;

namespace Syvanix
{
    /// <summary>
    /// Compiles C# tool source files dynamically.
    /// </summary>
    public class ToolCompiler
    {
        private readonly string _toolsDirectory;
        private SelfImprovementManager? _selfImprovementManager;
        private readonly ToolDependencyContainer _dependencyContainer;

        /// <summary>
        /// Callback for status updates during tool loading.
        /// </summary>
        public Action<string>? StatusCallback { get; set; }

        /// <summary>
        /// Callback to pump UI messages during compilation (keeps UI responsive).
        /// </summary>
        public Action? PumpUIMessages { get; set; }

        /// <summary>
        /// Gets or sets detailed compilation errors for all failed tools.
        /// </summary>
        public List<string> CompilationErrors { get; private set; } = new List<string>();

        public ToolCompiler(string toolsDirectory)
        {
            _toolsDirectory = toolsDirectory;
            _dependencyContainer = new ToolDependencyContainer();
        }

        /// <summary>
        /// Sets the SelfImprovementManager for recording compilation failures.
        /// </summary>
        public void SetSelfImprovementManager(SelfImprovementManager manager)
        {
            _selfImprovementManager = manager;
        }

        /// <summary>
        /// Sets the TaskManager for dependency injection into tools.
        /// </summary>
        public void SetTaskManager(TaskManager manager)
        {
            _dependencyContainer.Register(manager);
            Serilog.Log.Information("TaskManager registered in ToolDependencyContainer");
        }

        /// <summary>
        /// Sets the HistoryManager for dependency injection into tools.
        /// </summary>
        public void SetHistoryManager(HistoryManager manager)
        {
            _dependencyContainer.Register(manager);
            Serilog.Log.Information("HistoryManager registered in ToolDependencyContainer");
        }

        /// <summary>
        /// Sets the FollowUpManager for dependency injection into tools.
        /// </summary>
        public void SetFollowUpManager(FollowUpManager manager)
        {
            _dependencyContainer.Register(manager);
            Serilog.Log.Information("FollowUpManager registered in ToolDependencyContainer");
        }

        /// <summary>
        /// Sets the ModeManager for dependency injection into tools.
        /// </summary>
        public void SetModeManager(ModeManager manager)
        {
            _dependencyContainer.Register(manager);
            Serilog.Log.Information("ModeManager registered in ToolDependencyContainer");
        }

        /// <summary>
        /// Sets the PlanningWorkflowManager for dependency injection into tools.
        /// </summary>
        public void SetPlanningWorkflowManager(PlanningWorkflowManager manager)
        {
            _dependencyContainer.Register(manager);
            Serilog.Log.Information("PlanningWorkflowManager registered in ToolDependencyContainer");
        }

        /// <summary>
        /// Sets the WorkingDirectoryProvider for dependency injection into tools.
        /// </summary>
        public void SetWorkingDirectoryProvider(IWorkingDirectoryProvider provider)
        {
            _dependencyContainer.Register(provider);
            Serilog.Log.Information("WorkingDirectoryProvider registered in ToolDependencyContainer: {WorkingDirectory}", provider.WorkingDirectory);
        }

        /// <summary>
        /// Sets the SkillLoader for dependency injection into tools.
        /// </summary>
        public void SetSkillLoader(SkillLoader skillLoader)
        {
            _dependencyContainer.Register(skillLoader);
            Serilog.Log.Information("SkillLoader registered in ToolDependencyContainer");
        }

        /// <summary>
        /// Gets the tool dependency container for registering additional dependencies.
        /// </summary>
        public ToolDependencyContainer DependencyContainer => _dependencyContainer;

        /// <summary>
        /// Compiles and loads all tool source files in the tools directory.
        /// </summary>
        public List<ISyvanixTool> CompileAndLoadTools()
        {
            var tools = new List<ISyvanixTool>();
            CompilationErrors.Clear(); // Clear previous errors

            if (!Directory.Exists(_toolsDirectory))
            {
                Serilog.Log.Warning("Tools directory does not exist: {ToolsDirectory}", _toolsDirectory);
                return tools;
            }

            // Find all .cs files in tools directory and its subdirectories
            var toolFiles = Directory.GetFiles(_toolsDirectory, "*.cs", SearchOption.AllDirectories);
            
            if (toolFiles.Length == 0)
            {
                Serilog.Log.Information("No tool source files found in {ToolsDirectory}", _toolsDirectory);
                return tools;
            }

            Serilog.Log.Information("Found {Count} tool source file(s) to compile", toolFiles.Length);

            foreach (var file in toolFiles)
            {
                try
                {
                    var tool = CompileToolFile(file);
                    if (tool != null)
                    {
                        tools.Add(tool);
                        // Update status with tool name after successful load
                        var statusMessage = $"Loading tool: {tool.Name}";
                        StatusCallback?.Invoke(statusMessage);
                        Serilog.Log.Information("Successfully compiled and loaded tool: {ToolName} from {SourceFile}", tool.Name, Path.GetFileName(file));
                    }
                    
                    // Pump UI messages to keep window responsive
                    PumpUIMessages?.Invoke();
                }
                catch (Exception ex)
                {
                    Serilog.Log.Error(ex, "Failed to compile tool from file: {SourceFile}", file);
                    // Don't crash - continue with other tools
                }
            }

            return tools;
        }

        /// <summary>
        /// Compiles a single tool source file and loads it.
        /// </summary>
        private ISyvanixTool? CompileToolFile(string sourceFile)
        {
            // Read source code
            var sourceCode = File.ReadAllText(sourceFile);

            // Parse source code
            var syntaxTree = CSharpSyntaxTree.ParseText(sourceCode);

            // Get references for compilation
            var references = GetMetadataReferences();

            // Create compilation
            var compilation = CSharpCompilation.Create(
                $"Tool_{Path.GetFileNameWithoutExtension(sourceFile)}_{Guid.NewGuid():N}",
                new[] { syntaxTree },
                references,
                new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary));

            // Emit to memory
            using var ms = new MemoryStream();
            EmitResult emitResult = compilation.Emit(ms);

            if (!emitResult.Success)
            {
                var failures = emitResult.Diagnostics.Where(diagnostic =>
                    diagnostic.IsWarningAsError ||
                    diagnostic.Severity == DiagnosticSeverity.Error);

                var detailedErrors = new List<string>();
                var toolName = Path.GetFileName(sourceFile);
                
                Serilog.Log.Error("Compilation failed for {SourceFile}:", sourceFile);
                foreach (var diagnostic in failures)
                {
                    var errorDetail = $"{diagnostic.Id}: {diagnostic.GetMessage()} at {diagnostic.Location.GetLineSpan()}";
                    detailedErrors.Add(errorDetail);
                    Serilog.Log.Error("  {Id}: {Message} at {Location}", 
                        diagnostic.Id, 
                        diagnostic.GetMessage(), 
                        diagnostic.Location.GetLineSpan());
                }

                // Store detailed error for agent visibility
                var errorSummary = $"❌ Tool compilation failed: {toolName}\n" +
                                 string.Join("\n", detailedErrors.Select(e => $"  • {e}"));
                CompilationErrors.Add(errorSummary);

                // Record to SelfImprovementManager if available
                if (_selfImprovementManager != null)
                {
                    var errorMessage = string.Join("\n", detailedErrors);
                    _selfImprovementManager.RecordCompilationFailureAsync(
                        sourceFile,
                        errorMessage,
                        "Compiling tool from source file").GetAwaiter().GetResult();
                }

                return null;
            }

            // Load assembly - reset stream position after compilation
            ms.Seek(0, SeekOrigin.Begin);
            var assembly = AssemblyLoadContext.Default.LoadFromStream(ms);
            
            // Find tool types
            var toolType = assembly.GetTypes().FirstOrDefault(t =>
                typeof(ISyvanixTool).IsAssignableFrom(t) &&
                !t.IsInterface &&
                !t.IsAbstract);

            if (toolType == null)
            {
                Serilog.Log.Warning("No type implementing ISyvanixTool found in {SourceFile}", sourceFile);
                return null;
            }

            // Create instance using dependency injection container
            Serilog.Log.Debug("Creating tool instance for {ToolType} using dependency injection", toolType.Name);
            var tool = _dependencyContainer.CreateInstance(toolType) as ISyvanixTool;
            
            if (tool == null)
            {
                Serilog.Log.Error("Failed to create instance of {ToolType}", toolType.Name);
            }
            
            return tool;
        }

        /// <summary>
        /// Gets metadata references for compilation.
        /// </summary>
        private List<MetadataReference> GetMetadataReferences()
        {
            var references = new List<MetadataReference>();
            
            // Get the directory containing the runtime's core assemblies
            var currentDir = Path.GetDirectoryName(typeof(object).Assembly.Location);

            // Base .NET runtime assemblies
            references.Add(MetadataReference.CreateFromFile(typeof(object).Assembly.Location));
            references.Add(MetadataReference.CreateFromFile(typeof(Console).Assembly.Location));
            
            // Add System.Runtime and related core assemblies
            references.Add(MetadataReference.CreateFromFile(Path.Combine(currentDir, "System.Runtime.dll")));
            
            // Add System.Collections
            references.Add(MetadataReference.CreateFromFile(Path.Combine(currentDir, "System.Collections.dll")));
            
            // Add System.Linq
            references.Add(MetadataReference.CreateFromFile(Path.Combine(currentDir, "System.Linq.dll")));
            
            // Add mscorlib
            references.Add(MetadataReference.CreateFromFile(Path.Combine(currentDir, "mscorlib.dll")));
            
            // Add netstandard
            references.Add(MetadataReference.CreateFromFile(Path.Combine(currentDir, "netstandard.dll")));

            // Add JSON support
            references.Add(MetadataReference.CreateFromFile(typeof(JsonElement).Assembly.Location));
            
            // Add regex support
            references.Add(MetadataReference.CreateFromFile(typeof(Regex).Assembly.Location));
            
            // Add StringBuilder
            references.Add(MetadataReference.CreateFromFile(typeof(StringBuilder).Assembly.Location));
            
            // Add System.IO support
            references.Add(MetadataReference.CreateFromFile(typeof(File).Assembly.Location));
            references.Add(MetadataReference.CreateFromFile(typeof(FileInfo).Assembly.Location));
            references.Add(MetadataReference.CreateFromFile(typeof(ZipArchive).Assembly.Location));
            
            // Add HTTP and Networking support
            references.Add(MetadataReference.CreateFromFile(typeof(HttpClient).Assembly.Location));
            references.Add(MetadataReference.CreateFromFile(typeof(WebClient).Assembly.Location));
            references.Add(MetadataReference.CreateFromFile(typeof(Socket).Assembly.Location));
            references.Add(MetadataReference.CreateFromFile(typeof(WebRequest).Assembly.Location));
            
            // Explicitly load System.Net.Primitives for HttpClient functionality
            TryAddReference(references, "System.Net.Primitives");
            TryAddReference(references, "System.Net.HttpListener");
            TryAddReference(references, "System.Private.Uri");
            
            // Add cryptography support
            references.Add(MetadataReference.CreateFromFile(typeof(SHA256).Assembly.Location));
            
            // Add Process/Diagnostics support
            references.Add(MetadataReference.CreateFromFile(typeof(Process).Assembly.Location));
            references.Add(MetadataReference.CreateFromFile(typeof(Stopwatch).Assembly.Location));
            
            // Add XML support
            references.Add(MetadataReference.CreateFromFile(typeof(XmlDocument).Assembly.Location));
            references.Add(MetadataReference.CreateFromFile(typeof(XDocument).Assembly.Location));
            
            // Add Database support
            TryAddReference(references, "System.Data.Common");
            
            // Add Collections support
            TryAddReference(references, "System.Collections.Generic");
            
            // Add Threading support
            references.Add(MetadataReference.CreateFromFile(typeof(Task).Assembly.Location));
            references.Add(MetadataReference.CreateFromFile(typeof(System.Threading.Thread).Assembly.Location));
            
            // Add LINQ support
            TryAddReference(references, "System.Linq");
            
            // Add Reflection support
            references.Add(MetadataReference.CreateFromFile(typeof(Assembly).Assembly.Location));
            
            // Add ComponentModel (often needed)
            try
            {
                var componentModel = Type.GetType("System.ComponentModel.Component, System.ComponentModel.Primitives");
                if (componentModel != null)
                {
                    references.Add(MetadataReference.CreateFromFile(componentModel.Assembly.Location));
                }
            }
            catch { }
            
            // Add Numerics support (for math operations)
            TryAddReference(references, "System.Numerics");
            
            // Add Memory support
            TryAddReference(references, "System.Memory");
            TryAddReference(references, "System.Buffers");
            
            // Add Core Console support
            TryAddReference(references, "System.Console");
            
            // Add Core Runtime support
            TryAddReference(references, "System.Runtime.Extensions");
            
            // Add the main Syvanix assembly (which should include types like ISyvanixTool)
            references.Add(MetadataReference.CreateFromFile(Assembly.GetExecutingAssembly().Location));
            
            // Add references for commonly needed .NET libraries
            TryAddSerilogReference(references);
            TryAddSeleniumReference(references);
            TryAddWebDriverManagerReference(references);
            
            return references;
        }

        /// <summary>
        /// Adds a reference to Serilog assembly if available.
        /// </summary>
        private void TryAddSerilogReference(List<MetadataReference> references)
        {
            try
            {
                // Serilog is used by Syvanix for logging
                // Find Serilog assembly by type
                var serilogType = typeof(Serilog.Log);
                if (serilogType != null)
                {
                    references.Add(MetadataReference.CreateFromFile(serilogType.Assembly.Location));
                    Serilog.Log.Debug("Added reference to Serilog assembly");
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "Failed to add reference to Serilog");
            }
        }

        /// <summary>
        /// Adds a reference to System.Linq assembly if available.
        /// </summary>
        private void TryAddLinqReference(List<MetadataReference> references)
        {
            try
            {
                var linqType = typeof(System.Linq.Enumerable);
                if (linqType != null)
                {
                    references.Add(MetadataReference.CreateFromFile(linqType.Assembly.Location));
                    Serilog.Log.Debug("Added reference to System.Linq assembly");
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "Failed to add reference to System.Linq");
            }
        }

        /// <summary>
        /// Adds a reference to System.Collections.Generic assembly if available.
        /// </summary>
        private void TryAddCollectionsReference(List<MetadataReference> references)
        {
            try
            {
                var collectionsType = typeof(System.Collections.Generic.List<>);
                if (collectionsType != null)
                {
                    references.Add(MetadataReference.CreateFromFile(collectionsType.Assembly.Location));
                    Serilog.Log.Debug("Added reference to System.Collections.Generic assembly");
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "Failed to add reference to System.Collections.Generic");
            }
        }

        /// <summary>
        /// Adds a reference to Syvanix.Graphics assembly if available.
        /// </summary>
        private void TryAddGraphicsReference(List<MetadataReference> references)
        {
            try
            {
                // Look for Syvanix.Graphics.dll in the same directory as the executable
                var baseDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                var graphicsDll = Path.Combine(baseDir, "Syvanix.Graphics.dll");
                
                if (File.Exists(graphicsDll))
                {
                    references.Add(MetadataReference.CreateFromFile(graphicsDll));
                    Serilog.Log.Debug("Added reference to Syvanix.Graphics assembly");
                    
                    // Also add OpenTK assemblies that Syvanix.Graphics depends on
                    TryAddOpenTKReferences(references, baseDir);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Failed to add reference to Syvanix.Graphics");
            }
        }

        /// <summary>
        /// Adds OpenTK assembly references needed by Syvanix.Graphics.
        /// </summary>
        private void TryAddOpenTKReferences(List<MetadataReference> references, string basePath)
        {
            var openTkAssemblies = new[]
            {
                "OpenTK.Windowing.Desktop.dll",
                "OpenTK.Windowing.Common.dll",
                "OpenTK.Windowing.GraphicsLibraryFramework.dll",
                "OpenTK.Graphics.dll",
                "OpenTK.Mathematics.dll",
                "OpenTK.Core.dll"
            };

            foreach (var dll in openTkAssemblies)
            {
                try
                {
                    var path = Path.Combine(basePath, dll);
                    if (File.Exists(path))
                    {
                        references.Add(MetadataReference.CreateFromFile(path));
                        Serilog.Log.Debug("Added reference to {Dll}", dll);
                    }
                }
                catch (Exception ex)
                {
                    Serilog.Log.Debug(ex, "Failed to add reference to {Dll}", dll);
                }
            }
        }

        /// <summary>
        /// Adds Selenium WebDriver references for ValidateWebPageTool.
        /// </summary>
        private void TryAddSeleniumReference(List<MetadataReference> references)
        {
            try
            {
                // Check common locations for Selenium assemblies
                var possibleLocations = new List<string>();
                
                // Check application directory
                var appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                possibleLocations.Add(appDir!);
                
                // Check NuGet packages folder (most common location for Selenium.WebDriver package)
                var userProfile = Environment.GetEnvironmentVariable("USERPROFILE") 
                    ?? Environment.GetEnvironmentVariable("HOME"); // Unix/Linux/macOS
                
                if (!string.IsNullOrEmpty(userProfile))
                {
                    // Check for Selenium.WebDriver package (common version 4.15.0)
                    possibleLocations.Add(Path.Combine(userProfile, ".nuget", "packages", "selenium.webdriver", "4.15.0", "lib", "netstandard2.0"));
                    possibleLocations.Add(Path.Combine(userProfile, ".nuget", "packages", "selenium.support", "4.15.0", "lib", "netstandard2.0"));
                    
                    possibleLocations.Add(Path.Combine(userProfile, ".nuget", "packages", "selenium.webdriver", "4.15.0", "lib", "net6.0"));
                    possibleLocations.Add(Path.Combine(userProfile, ".nuget", "packages", "selenium.webdriver", "4.*", "lib", "net*"));
                }
                
                // Check the NuGet packages folder under Program Files
                var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
                possibleLocations.Add(Path.Combine(programFiles, "NuGet", "Packages"));

                var seleniumDlls = new[] { "WebDriver.dll", "WebDriver.Support.dll", "Selenium.WebDriver.dll", "Selenium.Support.dll" };
                bool foundSelenium = false;
                
                foreach (var dll in seleniumDlls)
                {
                    foreach (var location in possibleLocations)
                    {
                        try
                        {
                            var dllPath = Path.Combine(location, dll);
                            if (File.Exists(dllPath))
                            {
                                references.Add(MetadataReference.CreateFromFile(dllPath));
                                Serilog.Log.Debug("Added Selenium reference: {Path}", dllPath);
                                foundSelenium = true;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Debug(ex, "Failed to add Selenium reference from {Location}", location);
                        }
                    }
                }
                
                if (!foundSelenium)
                {
                    Serilog.Log.Debug("No Selenium assemblies found - ValidateWebPageTool may not be available");
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "Failed to add Selenium references");
            }
        }

        /// <summary>
        /// Adds WebDriverManager references for automatic ChromeDriver version matching.
        /// </summary>
        private void TryAddWebDriverManagerReference(List<MetadataReference> references)
        {
            try
            {
                // Check common locations for WebDriverManager assembly
                var possibleLocations = new List<string>();
                
                // Check application directory
                var appDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                possibleLocations.Add(appDir!);
                
                // Check NuGet packages folder (WebDriverManager is a separate NuGet package)
                var userProfile = Environment.GetEnvironmentVariable("USERPROFILE") 
                    ?? Environment.GetEnvironmentVariable("HOME"); // Unix/Linux/macOS
                
                if (!string.IsNullOrEmpty(userProfile))
                {
                    // Check for WebDriverManager package (version 2.17.2)
                    possibleLocations.Add(Path.Combine(userProfile, ".nuget", "packages", "webdrivermanager", "2.17.2", "lib", "netstandard2.0"));
                    possibleLocations.Add(Path.Combine(userProfile, ".nuget", "packages", "webdrivermanager", "2.17.2", "lib", "net6.0"));
                    possibleLocations.Add(Path.Combine(userProfile, ".nuget", "packages", "webdrivermanager", "2.17.2", "lib", "net*"));
                }

                var webDriverManagerDlls = new[] { "WebDriverManager.dll" };
                bool foundWebDriverManager = false;
                
                foreach (var dll in webDriverManagerDlls)
                {
                    foreach (var location in possibleLocations)
                    {
                        try
                        {
                            var dllPath = Path.Combine(location, dll);
                            if (File.Exists(dllPath))
                            {
                                references.Add(MetadataReference.CreateFromFile(dllPath));
                                Serilog.Log.Debug("Added WebDriverManager reference: {Path}", dllPath);
                                foundWebDriverManager = true;
                                break;
                            }
                        }
                        catch (Exception ex)
                        {
                            Serilog.Log.Debug(ex, "Failed to add WebDriverManager reference from {Location}", location);
                        }
                    }
                }
                
                if (!foundWebDriverManager)
                {
                    Serilog.Log.Debug("No WebDriverManager assemblies found - automatic ChromeDriver version matching may not be available");
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Debug(ex, "Failed to add WebDriverManager references");
            }
        }

        private void TryAddReference(List<MetadataReference> references, string assemblyName)
        {
            try
            {
                var directory = Path.GetDirectoryName(typeof(object).Assembly.Location);
                var path = Path.Combine(directory, assemblyName + ".dll");
                if (File.Exists(path))
                {
                    references.Add(MetadataReference.CreateFromFile(path));
                }
            }
            catch { }
        }
    }
}
