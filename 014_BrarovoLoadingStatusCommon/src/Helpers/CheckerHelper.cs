/*
 * Extension method that finds a checker's component definition by the identifier stored in each
 * definition's state.
 */
using LoadingStatus.Checker;
using LoadingStatus.Helpers.Enums;
using Brarovo.LoadingStatus.Common.Enums;
using Brarovo.LoadingStatus.Common.Interfaces;
using System.Linq;

namespace Brarovo.LoadingStatus.Common.Helpers
{
    public static class CheckerHelper
    {
        public static IComponentDefinition<IComponentDefinitionState> GetComponentDefinitionById(this IComponentChecker<IComponentDefinitionState> checker, ComponentDefinitionStateId id)
        {
            // First throws InvalidOperationException when no definition has this id. When several
            // definitions share the id, the first in enumeration order is returned.
            return checker.GetComponentDefinitions().Where(d => d.State.Id == id).First();
        }
    }
}
