/* An executable stand-in for the tests: only its resources matter. */
int mainCRTStartup(void) { return 0; }
