/*
 * Besides the ad screen, the class keeps a device identifier and a sent flag in PlayerPrefs for a
 * launch report. GetAllParameters normalises the app name, fills the host placeholders and builds
 * postQuery. CalliOSPreAd posts that query and decodes the returned image into preAdImage, which
 * OnGUI watches to switch from the spinner to the tap zones. The report coroutine runs alongside
 * and retries on later launches until the server answers OK.
 */
using System;
using UnityEngine;

using System.Collections.Generic;
using System.Collections;

/// <summary>
/// iOS variant of the startup ad screen. Start fills in defaults, ensures the global object exists,
/// works out the parameters and starts the ad request and the launch report as coroutines. Every
/// way out, the redirect included, continues to nextLevel: there is no post-roll on iOS.
/// </summary>
public class CalliOSPreAd_v2 : MonoBehaviour {
	/// <summary>
	/// Gates every Debug.Log call; warnings about blank fields are logged regardless.
	/// </summary>
	public bool printDebug = false;
	
	private string myProdName;
	private string myAppNativeInfos;
	
	private string postQuery;
	
	private string myPictureName;
	public GameObject GlobalVariables;
	
	
	private Texture2D preAdImage;
	public Texture2D loadingImage;
	
	
	//preAd
	public string myAppName;
	public string myAppVersion;
	private string requestedAdType;
	
	public string myBundleIdentifierIphone;
	public string myBundleVersion;
	public int myBundleVersionCode;
	public int nextLevel;
	
	private WWWForm form;
	
	/// <summary>
	/// GetAllParameters replaces the §§§ placeholder in these three hosts with the normalised app
	/// name.
	/// </summary>
	private string myCheckUrl =  "http://§§§.iphone.adserver.example/games/ad/pread/check.pl";
	private string myPreADUrl =  "http://§§§.iphone.adserver.example/games/ad/pread/pread.pl";
	private string myRedirectURL = "http://§§§.iphone.adserver.example/games/ad/pread/redirect.pl";
	
	/// <summary>
	/// Has no placeholder; the launch report appends its query string to this field.
	/// </summary>
	private string myReportAppToOpenUrl           = "http://www.adserver.example/games/detect.pl";
	
	private float calculatePosition ;
	private float myProportion = 1;
	
	//loadingImage
	private float rotAngle  ;    
	private float savedTime ;
    
    //url to page
    public string URLpage = "http://www.shop.example" ;
 	

	
	//This function is called when the object starts out and allows initialization
	// -------------------------------------------------------
	void Start () {
		// On any other platform the component disables itself and stops here, so that no ad and
		// no report run.
		if(Application.platform != RuntimePlatform.IPhonePlayer && Application.platform != RuntimePlatform.OSXEditor){
			this.enabled = false;
			return;
		}
		
		if(printDebug) Debug.Log("-------START CAlliOSPreAd_v2------");
		
		// Both the ad request and the redirect post this same form, so the redirect also carries
		// the ad parameters.
		form = new WWWForm();
			
		if(myBundleIdentifierIphone == string.Empty){
			Debug.LogWarning("NO myBundleIdentifierIphone in CalliOSPreAd_v2.cs FOUND!!!! - Setting id to standard id.");
			myBundleIdentifierIphone = "com.example.gadgets.test";
		}
		
		if(myAppVersion == string.Empty){
			Debug.LogWarning("NO myAppVersion in CalliOSPreAd_v2.cs FOUND!!!! - Setting id to standard id.");
			myAppVersion = "1.0";
		}
		
		if(myBundleVersion == string.Empty){
			Debug.LogWarning("NO myBundleVersion in CalliOSPreAd_v2.cs FOUND!!!! - Setting id to standard id.");
			myBundleVersion = "1.0";
		}
		
		if(myAppName == string.Empty){
			Debug.LogWarning("NO myAppName in CalliOSPreAd_v2.cs FOUND!!!! - Setting id to standard id.");
			myAppName = "Test";
		}
		
		// Unlike Android, finding an existing object changes nothing here; the object is only
		// created and kept across scene loads.
		GameObject GlobalVariable = GameObject.Find("_KC Global Variable - do not destroy");
		if(!GlobalVariable){
			//Instantiate the global variables object
			GlobalVariable = (GameObject)Instantiate(GlobalVariables);
			
			GlobalVariable.name =  "_KC Global Variable - do not destroy";
			DontDestroyOnLoad(GlobalVariable);
			
		}
		
		// GetAllParameters must run first because the ad coroutine sends postQuery. The ad
		// coroutine starts before the report, so it publishes the query before the report's first
		// line runs.
		GetAllParameters();
		StartCoroutine(CalliOSPreAd());
		StartCoroutine(ReportAppOpenToQualatra());
	}
	
	/// <summary>
	/// Example: name "Space Run" on a portrait screen gives postQuery app_ver=(bundle
	/// id)&amp;app_name=spacerun&amp;r_adtype=p. Equal width and height counts as portrait.
	/// </summary>
	private void GetAllParameters(){
		if(printDebug) Debug.Log("-------GetAllParameters------");
		
		if (Screen.width > Screen.height){
			requestedAdType = "l";
		}else{
			requestedAdType = "p";
		}
		
		myAppName = myAppName.ToLower();
		myAppName = myAppName.Replace(" ",string.Empty);
		myAppName = myAppName.Replace("-",string.Empty); 
		myAppName = myAppName.Replace("_",string.Empty);
		myAppName = myAppName.Replace("&",string.Empty);
		
		myPreADUrl = myPreADUrl.Replace("§§§", myAppName);
		myRedirectURL = myRedirectURL.Replace("§§§", myAppName);
		myCheckUrl = myCheckUrl.Replace("§§§", myAppName);
		
		this.postQuery = "app_ver="+myBundleIdentifierIphone+"&app_name="+myAppName+"&r_adtype="+requestedAdType;
	}

	IEnumerator CalliOSPreAd () {
		if(printDebug) Debug.Log("-----------IEnumerator CalliOSPreAd()-----------");
			
		if(printDebug) Debug.Log("-----------postQuery----------- "+postQuery);
		
		// The query is published on the global object before it is sent, so
		// ReportAppOpenToQualatra can read user_id from it.
		GameObject.Find("_KC Global Variable - do not destroy").GetComponent<GlobalVariables>().global_app_query = postQuery;
		
		if(printDebug) Debug.Log("4-----------postQuery----------- "+postQuery);
		// Each pair becomes a form field, with the value taken up to any second '='; empty names
		// are skipped.
		string[] postArray = postQuery.Split('&');
		
		foreach(string parameter in postArray){
			string[] parameterSplit = parameter.Split('=');	

			if(parameterSplit[0]!=string.Empty){
				form.AddField(parameterSplit[0], parameterSplit[1]);
			}
		}

		HTTP.Request myURL = new HTTP.Request(this.myPreADUrl, form);
		
		myURL.Send();
		
		float myWaitTime = 0;
		// Waits until the request is done or about 7 seconds of scaled frame time have passed; the
		// second clause only holds when the first does.
		while( (!myURL.isDone && myWaitTime<7) || (myURL.state != HTTP.Request.RequestState.Waiting && myWaitTime>2 && !myURL.isDone && myWaitTime<7 ) ){
			yield return new WaitForEndOfFrame();
			myWaitTime += Time.deltaTime;
		}
		
		//BACK TO GAME
		if ( myURL.exception != null || !myURL.isDone || myURL.response.Text.Contains("html") || myURL.response.Text.Contains("Not Found") || myURL.response.Text == null || myURL.response.Text.Length <= 50 ) {
			Application.LoadLevelAsync(nextLevel);
		}else{
			
			// The last segment of the request URI, e.g. pread.pl for the ad script, becomes the
			// query sent with the redirect.
			myPictureName = myURL.uri.OriginalString;
			
			int nameLength = myPictureName.Length - (myPictureName.LastIndexOf("/")+1);
			myPictureName = myPictureName.Substring(myPictureName.LastIndexOf("/")+1, nameLength);

			//Load image from response
			preAdImage = new Texture2D(320, 480, TextureFormat.RGB24, false);
			preAdImage.LoadImage(myURL.response.Bytes);
		}
	}
	
	void OnGUI () {
		
		if(preAdImage){
			
			savedTime = 0;
			
			GUI.DrawTexture(new Rect (0,0,Screen.width,Screen.height ), preAdImage, ScaleMode.ScaleToFit, false);
			
			// Fully transparent buttons over the image act as tap zones, as on Android: the top one
			// opens the ad and the bottom one skips. In landscape they are the two halves; in
			// portrait line 415 of the image, scaled to fit, divides them.
			float openHeight = Screen.height/2;
			float skipTop = Screen.height/2;
			if (Screen.width <= Screen.height){
				// Example: a 768x1024 screen and a 320x480 image give min(2.133, 2.4) = 2.133.
				// Then calculatePosition = 512 - 240*2.133 = 0, the open zone ends near 885 and
				// the skip zone starts near 887.
				this.myProportion = Math.Min((float)Screen.height / (float)preAdImage.height, (float)Screen.width / (float)preAdImage.width);
				this.calculatePosition = ((Screen.height / 2) - ((preAdImage.height / 2))*this.myProportion);
				openHeight = calculatePosition + 415*this.myProportion;
				skipTop = calculatePosition + 416*this.myProportion;
			}
			
			GUI.color = new Color(1.0f, 1.0f, 1.0f, 0.0f);
			
			//OPEN AD
			if ( GUI.Button(new Rect(0, 0, Screen.width, openHeight), "1 Button") ) {
				StartCoroutine(getRedirect(this.myRedirectURL, myPictureName));
			}
			
			if ( GUI.Button(new Rect(0, skipTop, Screen.width, Screen.height ), "2 Button") ) {
				Application.LoadLevelAsync(nextLevel);
			}
		}else{ // LOADING TEXTURE
			
			// Takes the smaller of the two fits, e.g. 6.4 for a 100x100 spinner on 640x960.
			this.myProportion = Math.Min((float)Screen.height / (float)this.loadingImage.height, (float)Screen.width / (float)this.loadingImage.width);
			
			Matrix4x4 holdMatrix = GUI.matrix;
			
			// Steps 30 degrees every 0.1 s of real time.
			if (savedTime < Time.realtimeSinceStartup){
				// The modulo folds 360 back to 0, matching the reset in the Android screen.
				this.rotAngle = (this.rotAngle + 30.0f) % 360.0f;
				savedTime = Time.realtimeSinceStartup + 0.1f;
			}
			
			GUIUtility.RotateAroundPivot(this.rotAngle, new Vector2(Screen.width/2, Screen.height/2));
			
			// A fifth of the fitted size: 6.4/5 = 1.28, so a 100x100 texture is drawn 128x128
			// around the screen centre, the rotation pivot.
			float size = this.myProportion/5;
			GUI.DrawTexture(new Rect (Screen.width/2f - this.loadingImage.width/2f * size, Screen.height/2f - this.loadingImage.height/2f * size, this.loadingImage.width * size, this.loadingImage.height * size), this.loadingImage);
			
			GUI.matrix = holdMatrix;
		}
	}// GUI
	
	
	/// <summary>
	/// Posts the shared form to the redirect script, using the picture name minus "_landscape" as
	/// the raw query, and waits up to about 5 seconds.
	/// </summary>
	IEnumerator getRedirect(string url, string query){
		query = query.Replace("_landscape", string.Empty);
		url = url+"?"+query;
		
		HTTP.Request myURL = new HTTP.Request(url, form);
		
		myURL.Send();
	
		float myWaitTime = 0;
        while( (!myURL.isDone && myWaitTime<5) || (myURL.state != HTTP.Request.RequestState.Waiting && myWaitTime>2 && !myURL.isDone && myWaitTime<5 ) ){
            yield return new WaitForEndOfFrame();
            myWaitTime += Time.deltaTime;
        }
		
		if(printDebug) Debug.Log("PREAD YES DOWNLOAD--------------------------------. myURL.uri.ToString() === >>> "+myURL.uri.ToString());
		// Every outcome ends by loading nextLevel; the else below first opens the store link.
		if( (myURL.exception != null && !myURL.exception.ToString().Contains("System.Net.Sockets.SocketException: No such host is known")) || !myURL.isDone){
			Application.LoadLevelAsync(nextLevel);
		}else {
			
			// Reached for an unknown-host error or a finished request. The URL is opened
			// unchanged, whereas the Android screen opens it only for the unknown-host case.
			Application.OpenURL(myURL.uri.ToString());
			Application.LoadLevelAsync(nextLevel);
		}
	}
	
	/// <summary>
	/// Returns a fresh random 36-character GUID string on each call, so a stored value passes the
	/// 10-character check below.
	/// </summary>
	public static string GetUniqueIdentifier ()
	{
		return System.Guid.NewGuid ().ToString ();
	}
	
	/// <summary>
	/// Never changes the scene; it only reads and writes PlayerPrefs, reads the global query and
	/// may send one GET.
	/// </summary>
	IEnumerator ReportAppOpenToQualatra() {
		if(this.printDebug) Debug.Log("------------------ReportAppOpenToQualatra() ");
		if(this.printDebug) Debug.Log("app_id=>"+myAppName);
		
		// GetString returns an empty string for a missing key, so on a first launch both branches
		// below run.
		string myUniqueIdentifier   = PlayerPrefs.GetString("myUI");
		string myFirstConnection   = PlayerPrefs.GetString("myFirstConnection");
		
		// An identifier shorter than 10 characters is replaced. A user_id in the global query wins
		// over a new GUID, and if several appear the last is kept. The result is saved at once,
		// before any report succeeds.
		if(myUniqueIdentifier == string.Empty || myUniqueIdentifier.Length<10){
			if(this.printDebug) Debug.Log("11111111111. global_app_query ===> "+GameObject.Find("_KC Global Variable - do not destroy").GetComponent<GlobalVariables>().global_app_query);
			if(this.printDebug) Debug.Log("22222222222. postQuery ===> "+postQuery);
			
			if(GameObject.Find("_KC Global Variable - do not destroy").GetComponent<GlobalVariables>().global_app_query.Contains("user_id")){
				
				string myGlobalQuery = GameObject.Find("_KC Global Variable - do not destroy").GetComponent<GlobalVariables>().global_app_query;
				string[] queryArray = myGlobalQuery.Split('&');
				
				foreach(string parameter in queryArray){
					string[] parameterSplit = parameter.Split('=');	
					if(parameterSplit[0]=="user_id"){
						myUniqueIdentifier = parameterSplit[1];
					}
				}
				
				if(this.printDebug) Debug.Log("1. reportAppToOpen ============ "+myUniqueIdentifier);
				
			}else{
				myUniqueIdentifier = GetUniqueIdentifier();
				if(this.printDebug) Debug.Log("2. reportAppToOpen ============ "+myUniqueIdentifier);
			}
			
			if(this.printDebug) Debug.Log("3. reportAppToOpen ============ "+myUniqueIdentifier);
			
			PlayerPrefs.SetString("myUI", myUniqueIdentifier);
			
		}

		// The flag becomes "1" only after the server answers exactly "OK". An error, a timeout or
		// any other text stores "0", so the report is sent again on the next launch.
		if(myFirstConnection == string.Empty || myFirstConnection=="0"){

			// Example: the identifier and name "spacerun" give ?isu=(identifier)&app_id=spacerun
			// appended to the report URL.
			myReportAppToOpenUrl += "?isu="+myUniqueIdentifier+"&app_id="+myAppName;
			if(this.printDebug) Debug.Log("myReportAppToOpenUrl=>"+myReportAppToOpenUrl);
			HTTP.Request myReportURL = new HTTP.Request("GET", myReportAppToOpenUrl);
			myReportURL.Send();
		
			float myWaitTime = 0;
	        // Same wait as the ad request: until done or about 7 seconds.
	        while( (!myReportURL.isDone && myWaitTime<7) || (myReportURL.state != HTTP.Request.RequestState.Waiting && myWaitTime>2 && !myReportURL.isDone && myWaitTime<7 ) ){
	            yield return new WaitForEndOfFrame();
	            myWaitTime += Time.deltaTime;
	        }
			
			if(myReportURL.exception != null || !myReportURL.isDone){
				if(this.printDebug) Debug.Log("Connection Problem! Next time new try!");
				PlayerPrefs.SetString("myFirstConnection", "0");
			}else{
				
				if(myReportURL.response.Text == "OK"){
					if(this.printDebug) Debug.Log("Connection OK");
					PlayerPrefs.SetString("myFirstConnection", "1");	
				}else{
					if(this.printDebug) Debug.Log("Connection OK but wrong answer! Result must be 'OK'!");
					PlayerPrefs.SetString("myFirstConnection", "0");
				}
				
			}
		}
	}
}
