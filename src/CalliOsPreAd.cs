/*
 * Holds the settings of an iOS startup ad screen and its setup steps. Awake switches the component
 * off outside the iPhone player and the two editors, then still creates the empty form.
 * GetAllParameters lowercases the app name and picks "l" or "p" from the screen orientation.
 * GetUniqueIdentifier returns a random GUID string.
 */
using System;
using UnityEngine;


public class CalliOsPreAd : MonoBehaviour {
	public bool printDebug = false;
	
	private string myProdName;
	private int countLoadedPrePostScene;
	public bool isTalking = false;
	
	private string myPictureName;
	
	private Texture2D preAdImage;
	public Texture2D loadingImage;
	
	//preAd
	public string myAppName;
	private string requestedAdType;
	
	private float calculatePosition ;
	private float myProportion = 1;
	
	//loadingImage
	private float rotAngle  ;    
	private float savedTime ;
    
    //next level number
    public int nextLevel ;
	
	private WWWForm form;
	
	private string myPreADUrl =  "http://§§§.iphone.adserver.example/games/plists/dynamicPrePlist.pl";
	private string myRedirectURL = "http://§§§.iphone.adserver.example/games/redirect.pl";
	
	private string myReportAppToOpenUrl           = "http://www.adserver.example/games/detect.pl";
	
	private string redirectID = string.Empty;
	private string preAdEnabled = string.Empty;
    
    //url to open
    public string URLpage = "http://www.shop.example" ;
	
	//This function is called when the script instance is loaded
	void Awake () {
		
		
		if(Application.platform != RuntimePlatform.IPhonePlayer && Application.platform != RuntimePlatform.WindowsEditor && Application.platform != RuntimePlatform.OSXEditor)
			this.GetComponent<CalliOsPreAd>().enabled = false;
		
		form = new WWWForm();
	}
	
	/// <summary>
	/// Only lowercases, so "Space Run" becomes "space run"; unlike the other screens, spaces and
	/// punctuation are kept.
	/// </summary>
	private void GetAllParameters(){
		myAppName = myAppName.ToLower();
		
		if(printDebug) Debug.Log("-------GetAllParameters------");
		
		if(printDebug) Debug.Log("myAppName ===> "+myAppName);
		if(printDebug) Debug.Log("myRedirectURL ===> "+myRedirectURL);
		if(printDebug) Debug.Log("myPreADUrl ===> "+myPreADUrl);
		
		if (Screen.width > Screen.height){
			requestedAdType = "l";
		}else{
			requestedAdType = "p";
		}
	}
	
	/// <summary>
	/// Returns a new 36-character hyphenated GUID string on each call.
	/// </summary>
	public static string GetUniqueIdentifier ()
	{
		return System.Guid.NewGuid ().ToString ();
	}
}
