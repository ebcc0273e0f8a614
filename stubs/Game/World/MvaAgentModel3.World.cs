// Game stand-in: the map-object side of the agents' saved references (an agent may belong to a map object, e.g. a camp).
using System.Collections.Generic;
using Atomicrops.Core.ModelViewAgent2;

namespace Atomicrops.Game.EnemySystem
{
    public partial class MvaAgentModel3
    {
        // Links the saved references once every collection is loaded: the group leader, and the parent map
        // object, saved as "x,y" (its cell in the main map).
        public void LoadReferences(Dictionary<MvwTypes, MvaWrapperModel> mvas, Dictionary<MvgTypes, MvgWrapperModel> mvgs)
        {
            LoadGroupReference(mvas);
            ParentMvg = null;
            if (string.IsNullOrEmpty(_parentMvgSavedRef) || mvgs == null || !mvgs.TryGetValue(MvgTypes.Main, out var w) || w == null) return;
            var p = _parentMvgSavedRef.Split(',');
            if (p.Length == 2 && int.TryParse(p[0], out int x) && int.TryParse(p[1], out int y))
                ParentMvg = w.GetCollection().Get(new Int2(x, y));
        }
    }
}
