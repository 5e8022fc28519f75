/*
 * Describes the objects a geometry can reference: parts, and scopes that group the members of a
 * compound object and may nest. IGeometryView resolves location ids into such views.
 */
namespace Melmedex.Artemis.Geometry.Data.Contracts.Views
{
    using Melmedex.Artemis.Data.Contracts.Util;

    public interface IReferencedObjectView
    {
    }

    public interface IPartView : IReferencedObjectView
    {
        string Id { get; }
    }

    // A compound object's members.
    public record ReferencedObjectScopeView(IReadOnlyList<IReferencedObjectView> Members) : IReferencedObjectView;

    public interface IGeometryView : IDisposable
    {
        bool TryGetLocationView(IEnumerable<string> location, CompoundObjectProvider contributor, out IReadOnlyList<IReferencedObjectView> views);
    }

    public static class ReferencedObjectViewExtensions
    {
        /// <summary>
        /// Flattens nested scopes depth first, so [a, scope[b, scope[c]]] yields a, b, c.
        /// GetAllReferencedParts drops scopes, so decompose first.
        /// </summary>
        public static IEnumerable<IReferencedObjectView> DecomposeReferencedObjectScopes(this IEnumerable<IReferencedObjectView> views) =>
            views.SelectMany(view => view is ReferencedObjectScopeView scope ? scope.Members.DecomposeReferencedObjectScopes() : [view]);

        public static IEnumerable<IPartView> GetAllReferencedParts(this IEnumerable<IReferencedObjectView> views) => views.OfType<IPartView>();
    }
}
