// Game stand-in (combat): the run's agents and guns in GameData, and their save fields.
using System;
using System.Collections.Generic;
using Atomicrops.Core.DamageSystem;
using Atomicrops.Core.ModelViewAgent2;
using Atomicrops.Game.EnemySystem;
using Atomicrops.Game.Player.PlayerGun;
using UnityEngine;

namespace Atomicrops.Game.Data
{
    public partial class GameData
    {
        public Dictionary<MvwTypes, MvaWrapperModel> Mvas = NewMvas();
        public PlayerGunModelCollection Guns = new PlayerGunModelCollection();

        // One empty collection per kind of agent.
        public static Dictionary<MvwTypes, MvaWrapperModel> NewMvas()
        {
            var d = new Dictionary<MvwTypes, MvaWrapperModel>();
            foreach (MvwTypes t in Enum.GetValues(typeof(MvwTypes))) d[t] = new MvaWrapperModel(t, t == MvwTypes.Goblins ? 4 : 64);
            return d;
        }
    }

    public partial class GameDataModel
    {
        public List<MvaAgentModel3Save> Agents = new List<MvaAgentModel3Save>();
        public List<int> AgentCids = new List<int>();
        public List<int> AgentSlots = new List<int>();
        public List<int> GunIds = new List<int>();
    }
}
