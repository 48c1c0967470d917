/* Stands in for the monitor program: the service reads sensors only while a process of its name
   runs, so the build gives this one that name. It waits until it is ended. */
#include <unistd.h>

int main(void) { for (;;) pause(); }
