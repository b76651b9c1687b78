using UnityEngine;

public class OnPlayHEX : MonoBehaviour
{
	private string app_name;

	// Use this for initialization
	void Start ()
	{
        if (Application.platform == RuntimePlatform.OSXEditor || Application.platform == RuntimePlatform.OSXPlayer)
        {
    	    app_name = System.Environment.CommandLine;
    	    // Cuts the command line just after the first ".app"; the next line keeps only what
    	    // follows the last slash.
    	    app_name = app_name.Substring(0, app_name.IndexOf(".app") + (".app").Length);
    	    app_name = app_name.Substring(app_name.LastIndexOf("/") + ("/").Length);
        }
	}
	
	// Update is called once per frame
	void Update ()
	{
	}
	
	void OnClick()
	{
		// no op
	}
	
	void Quit()
	{
		Application.Quit();
	}
}
