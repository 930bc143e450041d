// The start: the world wakes with the plugin loaded, the local player opens the Sailing card, a few frames run.
using Example;

World.Start();
DraravoProfessions.Api.SetLevel(Player.m_localPlayer, World.Sailing, 100);
DraravoProfessions.Window.Show(World.Sailing);
World.Run(2f);
