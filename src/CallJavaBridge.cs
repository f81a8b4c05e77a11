/*
 * Runs the Android ad screen, which is a pre-ad on the first load of its scene and a post-ad on
 * any later load in the same run. Awake tells the two apart by whether the persistent global
 * object already exists. It then picks the matching endpoints and builds the query from inspector
 * fields and two native plugin calls. Start adds the orientation and passes the query on through
 * the global object, and GetAndroidPreAd reads it back and posts it. OnGUI spins the loading
 * texture until an image arrives, then shows two invisible tap zones. Leaving a pre-ad loads
 * nextLevel; leaving a post-ad quits the app.
 */
using System;
using UnityEngine;

using System.Collections.Generic;
using System.Collections;
using System.Runtime.InteropServices; 

/// <summary>
/// Fields are shared by the coroutines, OnGUI and Update. prePostAd is either "pread" or "postad"
/// and decides whether each exit loads nextLevel or quits.
/// </summary>
public class CallJavaBridge : MonoBehaviour {

	private string myProdName;
	private string prePostAd;
	private string myPictureName;
	public GameObject GlobalVariables;

	
	/// <summary>
	/// Stays null until the ad response decodes, and OnGUI uses it to switch between the spinner
	/// and the ad.
	/// </summary>
	private Texture2D preAdImage;
	public Texture2D loadingImage;

	/// <summary>
	/// Each native function returns a pointer to an ANSI C string, which Awake reads with
	/// Marshal.PtrToStringAnsi. If the library is absent, the call throws DllNotFoundException.
	/// </summary>
	[DllImport("javabridge")]
    private static extern System.IntPtr getOwnApps();
	[DllImport("javabridge")]
    private static extern System.IntPtr getUserParams();
	
	//preAd
	public string myAppName;
	public string myAppVersion;
	private string requestedAdType;
	
	public string myBundleIdentifierAndroid;
	public string myBundleVersion;
	public int myBundleVersionCode;
	public int nextLevel;
	
	private WWWForm form;
	
	public bool premiumApp = false;
	/// <summary>
	/// Awake replaces the §§§ in each host with the normalised app name. For a post-ad, the postad
	/// pair is copied over these two fields first.
	/// </summary>
	private string myPreADUrl =  "http://§§§.android.adserver.example/android/ad/pread/pread.pl";
	private string myRedirectURL = "http://§§§.android.adserver.example/android/ad/pread/redirect.pl";
	
	private string myPostADUrl =  "http://§§§.android.adserver.example/android/ad/postad/postad.pl";
	private string myPostRedirectURL = "http://§§§.android.adserver.example/android/ad/pread/redirect.pl";
	
	private float calculatePosition ;
	private float myProportion = 1;
	
	//loadingImage
	private float rotAngle  ;    
	private float savedTime ;
    
    //url to open
    public string URLpage = "http://www.shop.example" ;
    private string myQuery = string.Empty;
    
    /// <summary>
    /// Set by the first QuitWait, so later exit requests do not start a second quit.
    /// </summary>
    private bool dieApp = false;
	
	void Awake(){
		// Outside Android and the two editors the component switches itself off before any request
		// is built, so Start, OnGUI, Update and the coroutines do not run.
		if (Application.platform != RuntimePlatform.Android && Application.platform != RuntimePlatform.WindowsEditor && Application.platform != RuntimePlatform.OSXEditor ) {
			base.enabled = false;
			return;
		}
	
		form = new WWWForm();
			
		// These defaults keep the query well formed when inspector fields are left blank.
		if(myBundleIdentifierAndroid == string.Empty){
			Debug.LogWarning("NO myBundleIdentifierAndroid in CallJavaBridge.cs FOUND!!!! - Setting id to standard id.");
			myBundleIdentifierAndroid = "com.example.preadplugintest";
		}
		
		if(myAppVersion == string.Empty){
			Debug.LogWarning("NO myAppVersion in CallJavaBridge.cs FOUND!!!! - Setting id to standard id.");
			myAppVersion = "1.0";
		}
		
		if(myBundleVersion == string.Empty){
			Debug.LogWarning("NO myBundleVersion in CallJavaBridge.cs FOUND!!!! - Setting id to standard id.");
			myBundleVersion = "1.0";
		}
		if(myBundleVersionCode == 0){
			Debug.LogWarning("NO myBundleVersionCode in CallJavaBridge.cs FOUND!!!! - Setting id to standard id.");
			myBundleVersionCode = 0;
		}
		
		if(myAppName == string.Empty){
			Debug.LogWarning("NO myAppName in CallJavaBridge.cs FOUND!!!! - Setting id to standard id.");
			myAppName = "Test";
		}
		
		// The global object survives scene loads. The first visit creates it and shows a pre-ad;
		// any later visit finds it and shows a post-ad.
		GameObject GlobalVariable = GameObject.Find("_KC Global Variable - do not destroy");
		if(!GlobalVariable){
			//Instantiate the global variables object
			GlobalVariable = (GameObject)Instantiate(GlobalVariables);
			
			GlobalVariable.name =  "_KC Global Variable - do not destroy";
			DontDestroyOnLoad(GlobalVariable);
			prePostAd = "pread";
		}else{
			prePostAd = "postad";
		}
		
		if(prePostAd=="postad" ){
			myPreADUrl = myPostADUrl;
			myRedirectURL = myPostRedirectURL;
		}
		
		// This only ever sets the global premium flag and never clears it.
		if(this.premiumApp==true){
			GameObject.Find("_KC Global Variable - do not destroy").GetComponent<GlobalVariables>().premiumApp = true;
		}
		
		// The normalised name becomes part of the host, and only space, '-', '_' and '&' are
		// removed. Example: "My Game - Pro & Co" becomes "mygameproco".
		myAppName = myAppName.ToLower();
		myAppName = myAppName.Replace(" ",string.Empty);
		myAppName = myAppName.Replace("-",string.Empty); 
		myAppName = myAppName.Replace("_",string.Empty);
		myAppName = myAppName.Replace("&",string.Empty);
		
		myPreADUrl = myPreADUrl.Replace("§§§", myAppName);
		myRedirectURL = myRedirectURL.Replace("§§§", myAppName);
		
		
		GameObject.Find("_KC Global Variable - do not destroy").GetComponent<GlobalVariables>().global_app_name = myAppName;
		
		string myOwnApps = Marshal.PtrToStringAnsi(getOwnApps());
		
		string myuserParams = Marshal.PtrToStringAnsi(getUserParams());
		
		// The leading '&' makes the plugin's user params join the query as further key=value
		// pairs.
		myuserParams = "&" + myuserParams;
		
		// app_ver carries the bundle identifier, not myAppVersion. Example: own apps "a", name
		// "test", user params "user_id=5" give own_apps=a&app_ver=(bundle
		// id)&app_name=test&user_id=5.
		this.myQuery = "own_apps="+myOwnApps+"&app_ver="+myBundleIdentifierAndroid+"&app_name="+myAppName+myuserParams;
		
		GameObject.Find("_KC Global Variable - do not destroy").GetComponent<GlobalVariables>().global_app_build_id = myBundleIdentifierAndroid;
	}
	void Start () {
		
		// Equal width and height counts as portrait.
		if (Screen.width > Screen.height){
			requestedAdType = "l";
		}else{
			requestedAdType = "p";
		}
		
		// Appended after Awake's parts, so r_adtype is the last pair, e.g. ...&r_adtype=p.
		this.myQuery = this.myQuery+"&r_adtype="+requestedAdType;
		
		GameObject.Find("_KC Global Variable - do not destroy").GetComponent<GlobalVariables>().global_app_query = this.myQuery;
		
		//call for preAd
		StartCoroutine(GetAndroidPreAd());
		
	}
	
	
	IEnumerator GetAndroidPreAd () {
		
		// Reads back the query that Start has just published on the global object.
		string postQuery = GameObject.Find("_KC Global Variable - do not destroy").GetComponent<GlobalVariables>().global_app_query;
		
		// Premium apps send no request and leave at once by the usual exit.
		if(this.premiumApp == true){
			if(prePostAd == "postad"){
				StartCoroutine(QuitWait());
			}else{
				Application.LoadLevelAsync(nextLevel);
			}
			yield return true;
			yield break;
		} 
		
		
		// Each &-separated part becomes one form field, taking the value up to any second '='.
		// Empty parts are skipped by the name check; an empty user-params string produces one,
		// giving "app_name=x&&r_adtype=l".
		string[] postArray = postQuery.Split('&');
		
		foreach(string parameter in postArray){
			string[] parameterSplit = parameter.Split('=');	

			if(parameterSplit[0]!=string.Empty){
				form.AddField(parameterSplit[0], parameterSplit[1]);
			}
		}
		
		// getRedirect later posts this same form, so the redirect carries these fields too.
		HTTP.Request myURL = new HTTP.Request(this.myPreADUrl, form);
		
		myURL.Send();
	
		float myWaitTime = 0;
        // The second clause can only hold when the first does, so the loop waits until the request
        // is done or about 7 seconds of scaled frame time have passed.
        while( (premiumApp==false) && ( (!myURL.isDone && myWaitTime<7) || (myURL.state != HTTP.Request.RequestState.Waiting && myWaitTime>2 && !myURL.isDone && myWaitTime<7 ) ) ){
            yield return new WaitForEndOfFrame();
            myWaitTime += Time.deltaTime;
        }

		//BACK TO GAME
        if ( myURL.exception != null || premiumApp==true || !myURL.isDone || myURL.response.Text.Contains("html") || myURL.response.Text.Contains("Not Found") || myURL.response.Text == null || myURL.response.Text.Length <= 50 ) {
			if(prePostAd == "postad"){
				StartCoroutine(QuitWait());
			}else{
				Application.LoadLevelAsync(nextLevel);
			}
        }else{
			
			// Keeps the last path segment of the request URI (e.g. .../a/b.pl gives b.pl), which
			// getRedirect sends as its query.
			myPictureName = myURL.uri.OriginalString;
			
			int nameLength = myPictureName.Length - (myPictureName.LastIndexOf("/")+1);
			myPictureName = myPictureName.Substring(myPictureName.LastIndexOf("/")+1, nameLength);
			
			// LoadImage resizes the texture from the initial 320x480 to the decoded image, whose
			// height and width the portrait layout uses.
			preAdImage = new Texture2D(320, 480, TextureFormat.RGB24, false);
			preAdImage.LoadImage(myURL.response.Bytes);
		}
	}
	
	void OnGUI () {
	
		if(preAdImage){
			
			// Reset so that the spinner steps on the first frame it is drawn again.
			savedTime = 0;
		
			if (Screen.width > Screen.height){
				GUI.DrawTexture(new Rect (0,0,Screen.width,Screen.height ), preAdImage, ScaleMode.ScaleToFit, false);
				
				// Alpha 0 is set after the ad is drawn, so the buttons that follow are invisible
				// tap zones while the image stays visible.
				GUI.color = new Color(1.0f, 1.0f, 1.0f, 0.0f);
				
				//OPEN AD
				if ( GUI.Button(new Rect(0, 0, Screen.width, Screen.height/2), "1 Button") ) {
					StartCoroutine(getRedirect(this.myRedirectURL, myPictureName));
					
				}
				
				if ( GUI.Button(new Rect(0, Screen.height/2, Screen.width, Screen.height/2), "1 Button") ) {
					if(prePostAd == "postad"){
						StartCoroutine(QuitWait());
					}else{
						Application.LoadLevelAsync(nextLevel);
					}
				}
			
			
			}else{ 
				GUI.DrawTexture(new Rect (0,0,Screen.width,Screen.height ), preAdImage, ScaleMode.ScaleToFit, false);

				// Takes the smaller scale, as ScaleToFit does. Example: a 640x960 screen and a
				// 320x480 image give 2 and 2. Then calculatePosition = 480 - 240*2 = 0, the open
				// zone runs from 0 to 830, and the skip zone starts at 832.
				float vert = (float)Screen.height / (float)preAdImage.height;
				float ori = (float)Screen.width / (float)preAdImage.width;
				
				if(vert < ori){
					this.myProportion = vert;
				}else{
					this.myProportion = ori;
				}
				
				this.calculatePosition = ((Screen.height / 2) - ((preAdImage.height / 2))*this.myProportion);
				
				GUI.color = new Color(1.0f, 1.0f, 1.0f, 0.0f);
				
				//OPEN AD
				if ( GUI.Button(new Rect(0, 0, Screen.width, calculatePosition + 415*this.myProportion), "1 Button") ) {
					StartCoroutine(getRedirect(this.myRedirectURL, myPictureName));	
				}
				
				if ( GUI.Button(new Rect(0, (calculatePosition+416*this.myProportion), Screen.width, Screen.height ), "2 Button") ) {
					if(prePostAd == "postad"){
						StartCoroutine(QuitWait());
					}else{
						Application.LoadLevelAsync(nextLevel);
					}
				}
			}
		}else{ // LOADING TEXTURE
		
			// The spinner is drawn at a fifth of its fitted size. Example: a 100x100 texture on
			// 640x960 gives min(9.6, 6.4) = 6.4, so a 128x128 square centred on screen.
			float vert = (float)Screen.height / (float)this.loadingImage.height;
			float ori = (float)Screen.width / (float)this.loadingImage.width;
			
			if(vert < ori){
				this.myProportion = vert;
			}else{
				this.myProportion = ori;
			}
			
			// The matrix is saved and restored around the rotation so that later GUI drawing is
			// not rotated.
			Matrix4x4 holdMatrix = GUI.matrix;
			
			// Steps 30 degrees at most every 0.1 s of real time and wraps at 360, so the spinner
			// turns at up to 300 degrees a second whatever the frame rate.
			if (savedTime < Time.realtimeSinceStartup)
			{
			  this.rotAngle += 30.0f;
			  if (this.rotAngle >= 360.0f)
				this.rotAngle = 0.0f;
			  savedTime = Time.realtimeSinceStartup + 0.1f;
			}
			
			Vector2 centerPoint = new Vector2(Screen.width/2, Screen.height/2);
			
			GUIUtility.RotateAroundPivot(this.rotAngle, centerPoint);
			
			GUI.DrawTexture(new Rect (Screen.width/2f - this.loadingImage.width/2f * this.myProportion/5, Screen.height/2f - this.loadingImage.height/2f * this.myProportion/5, this.loadingImage.width * this.myProportion/5, this.loadingImage.height * this.myProportion/5), this.loadingImage);
			
			GUI.matrix = holdMatrix;
		}	
		
	}
	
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
		
        // There are three outcomes. An unfinished request, or any error except an unknown-host
        // socket error, goes to nextLevel. An unknown-host error opens the request URL with "/?"
        // collapsed to "?" and then takes the usual exit. A completed request goes to nextLevel
        // without opening anything.
        if( (myURL.exception != null && !myURL.exception.ToString().Contains("System.Net.Sockets.SocketException: No such host is known")) || !myURL.isDone){
			Application.LoadLevelAsync(nextLevel);
		}else if(myURL.exception != null && myURL.exception.ToString().Contains("System.Net.Sockets.SocketException: No such host is known")) {// PROBLEM WITH HOST - OPEN URL DIRECTLY
			Application.OpenURL(myURL.uri.ToString().Replace("/?","?"));
			if(this.prePostAd == "postad" ){
				StartCoroutine(QuitWait());
			}else{
				Application.LoadLevelAsync(nextLevel);
			}
		}else{
			Application.LoadLevelAsync(nextLevel);
		}
		
	}
	
	// BACK BUTTON: Function to handle back button event
	void Update() {
		// Check if Back was pressed this frame
		if (Input.GetKeyUp (KeyCode.Escape)) {
			// Escape reports the Android back key. It takes the same exit as the skip zone at any
			// time, including while loading.
			if(prePostAd == "postad"){
				StartCoroutine(QuitWait());
			}else{
				Application.LoadLevelAsync(nextLevel);
			}
		}
	}
	
	/// <summary>
	/// After a resume the screen behaves as a pre-ad, so a later exit loads nextLevel rather than
	/// quitting.
	/// </summary>
	void OnApplicationPause(bool isPaused){
		if(isPaused == false){
			prePostAd = "pread";
		}
	}
	
	/// <summary>
	/// Only the first call acts, because the flag blocks repeats from several exits. It waits about
	/// 0.1 s of real time before Application.Quit.
	/// </summary>
	IEnumerator QuitWait() {
		if(this.dieApp == false){
			this.dieApp = true;
			float timeToWait = Time.realtimeSinceStartup + 0.1f;
			 
			while (Time.realtimeSinceStartup < timeToWait) {
			    yield return new WaitForEndOfFrame();
			}
			Application.Quit ();	
		}
	}
	
	IEnumerator NextLevelWait() {
		if(this.dieApp == false){
			this.dieApp = true;
			float timeToWait = Time.realtimeSinceStartup + 0.1f;
			 
			while (Time.realtimeSinceStartup < timeToWait) {
			    yield return new WaitForEndOfFrame();
			}
			Application.Quit ();	
		}
	}
}
