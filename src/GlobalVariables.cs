using UnityEngine;

/// <summary>
/// Sits on the persistent global object that the ad screens create. It carries what they learn
/// about the app from one scene to the next.
/// </summary>
public class GlobalVariables : MonoBehaviour {
	public string global_app_query;
	public string global_app_name;
	public string global_app_build_id;
	public bool premiumApp = false;
}
