using System.Linq.Expressions;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http.Metadata;

namespace WindToolsWebService
{
    /// <summary>HTTP method of a <see cref="WindToolsMethodAttribute"/> route.</summary>
    public enum WindToolsHttpMethod
    {
        Get,
        Post
    }

    /// <summary>
    /// Marks a public static method as the handler of the route "/api-v1/" + ApiRoute; the route is
    /// turned into kebab case unless KebabCaseRoute is false.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class WindToolsMethodAttribute : Attribute
    {
        public WindToolsMethodAttribute(WindToolsHttpMethod httpMethod)
        {
            HttpMethod = httpMethod;
        }

        public WindToolsHttpMethod HttpMethod { get; }

        public string ApiRoute { get; set; } = "";

        public bool KebabCaseRoute { get; set; } = true;
    }

    /// <summary>
    /// Marks a handler parameter that is taken from the services rather than from the request.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class WindToolsRouteServicesAttribute : Attribute, IFromServiceMetadata
    {
    }

    /// <summary>
    /// Maps every method carrying <see cref="WindToolsMethodAttribute"/>.
    /// </summary>
    public static class WindToolsMethodMapper
    {
        public static IEndpointRouteBuilder MapWindToolsMethods(this IEndpointRouteBuilder endpoints)
        {
            var methods = typeof(WindToolsMethodMapper).Assembly.GetTypes()
                .SelectMany(x => x.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .Where(x => x.GetCustomAttribute<WindToolsMethodAttribute>() != null);
            foreach (MethodInfo method in methods)
            {
                var attribute = method.GetCustomAttribute<WindToolsMethodAttribute>()!;
                string route = attribute.KebabCaseRoute ? Regex.Replace(attribute.ApiRoute, "([a-z0-9])([A-Z])", "$1-$2").ToLowerInvariant() : attribute.ApiRoute;
                Type delegateType = Expression.GetDelegateType(method.GetParameters().Select(x => x.ParameterType).Append(method.ReturnType).ToArray());
                endpoints.MapMethods("/api-v1/" + route, new[] { attribute.HttpMethod.ToString().ToUpperInvariant() }, method.CreateDelegate(delegateType));
            }
            return endpoints;
        }
    }
}
