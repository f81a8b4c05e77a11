/* Stand-in for the native javabridge plug-in, which on Android asks the Java side for the
   player's own apps and the user params. Here both come from the environment, or "". */
#include <stdlib.h>

static const char *fromEnvironment(const char *name) {
	const char *value = getenv(name);
	return value ? value : "";
}

const char *getOwnApps(void) { return fromEnvironment("JAVABRIDGE_OWN_APPS"); }

const char *getUserParams(void) { return fromEnvironment("JAVABRIDGE_USER_PARAMS"); }
