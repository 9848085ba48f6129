/*
 * Serializable pair holding a local simulation reference and a simulation URL.
 */
using System;

namespace Serialization
{
    [Serializable]
    public class Simulations
    {
        public string LocalSimulation { get; set; }
        public string SimulationURL { get; set; }
    }
}
