// Stand-in for sdk_BrileDex.SDK.Auxiliar.API.ParkingEventType (direction of a vehicle event at a parking relay; 0 = relay without vehicle control).
namespace sdk_BrileDex.SDK.Auxiliar.API
{
	public enum ParkingEventType
	{
		In = 1,
		Out = 2
	}
}
