// Stand-in for the CAD geometry kernel: a geometry is a set of axis-aligned box parts read from the data file.
namespace Melmedex.Artemis.Geometry.Kernel
{
    using Melmedex.Artemis.Data.Contracts.Util;
    using Melmedex.Artemis.Geometry.Data.Contracts.Views;

    public record BoxPart(string Id, double[] Min, double[] Max) : IPartView;

    public record BoxGeometryView(Guid Id, List<BoxPart> Parts) : IGeometryView
    {
        // A part id gives the part, a compound object id a scope of its members; any other id fails.
        public bool TryGetLocationView(IEnumerable<string> location, CompoundObjectProvider contributor, out IReadOnlyList<IReferencedObjectView> views)
        {
            views = location.Select(id => (IReferencedObjectView)Parts.FirstOrDefault(part => part.Id == id) ?? (contributor.TryGetMembers(id, out var members)
                && TryGetLocationView(members, contributor, out var scope) ? new ReferencedObjectScopeView(scope) : null)).ToList();
            return !views.Contains(null);
        }

        public void Dispose()
        {
        }
    }
}
