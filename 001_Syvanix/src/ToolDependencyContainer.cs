using System.Reflection;

namespace Syvanix;

/// <summary>
/// Simple dependency injection container for tool constructors.
/// Allows tools to declare dependencies that are automatically resolved.
/// </summary>
public class ToolDependencyContainer
{
    private readonly Dictionary<Type, object> _services = new();

    /// <summary>
    /// Register a service instance by its type.
    /// </summary>
    public void Register<T>(T service) where T : class
    {
        if (service == null)
            throw new ArgumentNullException(nameof(service));

        _services[typeof(T)] = service;
        Serilog.Log.Debug("ToolDependencyContainer: Registered service {ServiceType}", typeof(T).Name);
    }

    /// <summary>
    /// Get parameters to inject for a constructor.
    /// </summary>
    public object?[] ResolveConstructorParameters(ConstructorInfo constructor)
    {
        var parameters = constructor.GetParameters();
        var resolved = new object?[parameters.Length];

        for (int i = 0; i < parameters.Length; i++)
        {
            var paramType = parameters[i].ParameterType;
            
            if (_services.TryGetValue(paramType, out var service))
            {
                resolved[i] = service;
                Serilog.Log.Debug("ToolDependencyContainer: Resolved parameter {ParamName} of type {ParamType}", 
                    parameters[i].Name, paramType.Name);
            }
            else if (parameters[i].HasDefaultValue)
            {
                resolved[i] = parameters[i].DefaultValue;
                Serilog.Log.Debug("ToolDependencyContainer: Using default value for optional parameter {ParamName}", 
                    parameters[i].Name);
            }
            else
            {
                Serilog.Log.Warning("ToolDependencyContainer: Cannot resolve required parameter {ParamName} of type {ParamType}", 
                    parameters[i].Name, paramType.Name);
                resolved[i] = null;
            }
        }

        return resolved;
    }

    /// <summary>
    /// Find the best constructor that can be resolved with available services.
    /// </summary>
    public ConstructorInfo? FindBestConstructor(Type type)
    {
        var constructors = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
        
        if (constructors.Length == 0)
        {
            Serilog.Log.Warning("ToolDependencyContainer: No public constructors found for type {TypeName}", type.Name);
            return null;
        }

        // Score constructors by how many parameters we can resolve
        var scored = constructors.Select(ctor =>
        {
            var parameters = ctor.GetParameters();
            int resolvable = parameters.Count(p => _services.ContainsKey(p.ParameterType) || p.HasDefaultValue);
            return new { Constructor = ctor, Score = resolvable, TotalParams = parameters.Length };
        }).ToList();

        // Prefer the constructor where we can resolve the most dependencies
        var best = scored.Where(x => x.Score == x.TotalParams)  // All params resolvable
            .OrderByDescending(x => x.TotalParams)               // Prefer more params
            .FirstOrDefault();

        if (best != null)
        {
            Serilog.Log.Debug("ToolDependencyContainer: Selected constructor with {ParamCount} parameters for {TypeName}", 
                best.TotalParams, type.Name);
            return best.Constructor;
        }

        // Fallback: prefer parameterless constructor if exists
        var paramless = constructors.FirstOrDefault(c => c.GetParameters().Length == 0);
        if (paramless != null)
        {
            Serilog.Log.Debug("ToolDependencyContainer: Falling back to parameterless constructor for {TypeName}", type.Name);
            return paramless;
        }

        // Last resort: pick constructor with most resolvable parameters
        var fallback = scored.OrderByDescending(x => x.Score).First();
        Serilog.Log.Warning("ToolDependencyContainer: Using constructor with {Resolvable}/{Total} resolvable parameters for {TypeName}", 
            fallback.Score, fallback.TotalParams, type.Name);
        return fallback.Constructor;
    }

    /// <summary>
    /// Create an instance of a type using dependency injection.
    /// </summary>
    public T? CreateInstance<T>() where T : class
    {
        return CreateInstance(typeof(T)) as T;
    }

    /// <summary>
    /// Create an instance of a type using dependency injection.
    /// </summary>
    public object? CreateInstance(Type type)
    {
        var constructor = FindBestConstructor(type);
        if (constructor == null)
        {
            Serilog.Log.Error("ToolDependencyContainer: Cannot find suitable constructor for {TypeName}", type.Name);
            return null;
        }

        var parameters = ResolveConstructorParameters(constructor);
        
        try
        {
            var instance = constructor.Invoke(parameters);
            Serilog.Log.Information("ToolDependencyContainer: Successfully created instance of {TypeName}", type.Name);
            return instance;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "ToolDependencyContainer: Failed to create instance of {TypeName}", type.Name);
            return null;
        }
    }

    /// <summary>
    /// Get count of registered services.
    /// </summary>
    public int ServiceCount => _services.Count;

    /// <summary>
    /// Check if a service type is registered.
    /// </summary>
    public bool IsRegistered<T>() => _services.ContainsKey(typeof(T));

    /// <summary>
    /// Check if a service type is registered.
    /// </summary>
    public bool IsRegistered(Type type) => _services.ContainsKey(type);
}
