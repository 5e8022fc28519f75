/*
 * Defines rule evaluation. An engine turns a context into a RuleReport of named pass or fail
 * results, and DtoMapper copies those results into transfer objects by property name.
 */
namespace Melmedex.Artemis.Rules.Contracts
{
    using Melmedex.Artemis.Rules.Contracts.RuleResults;

    public interface IRuleContext
    {
    }

    public interface IRuleEngine
    {
        DtoMapper DtoMapper { get; }

        RuleReport Evaluate(IRuleContext context);
    }

    // Maps by property names.
    public class DtoMapper
    {
        public T Map<T>(object source)
            where T : new()
        {
            var target = new T();
            foreach (var property in typeof(T).GetProperties())
            {
                // A target property with no source property of the same name gets null, and every
                // target property must be settable, init setters included.
                property.SetValue(target, source.GetType().GetProperty(property.Name)?.GetValue(source));
            }

            return target;
        }
    }
}

namespace Melmedex.Artemis.Rules.Contracts.RuleResults
{
    using Melmedex.Artemis.Data.Contracts.RuleResults;

    public record RuleResult(string Name, bool Passed, string Message);

    public record RuleReport(List<RuleResult> Results)
    {
        /// <summary>
        /// True for an empty report, since TrueForAll holds when there are no items.
        /// </summary>
        public bool Passed => Results.TrueForAll(result => result.Passed);
    }

    public static class RuleReportExtensions
    {
        public static IEnumerable<RuleResultDto> ToDtos(this RuleReport report) => report.Results.Select(new DtoMapper().Map<RuleResultDto>);
    }
}
