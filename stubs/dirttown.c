/*
 * Stand-in for the game itself (dirttown.exe), built natively with the machine's cc so that
 * Mono's process list names it "dirttown" like the real game. It prints the folder it runs in
 * and the dtm_join.txt it finds there, stays up a few seconds and exits.
 */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

int main(void)
{
    char dir[4096];
    int c;
    FILE *note;

    printf("dirttown stand-in running in %s\n", getcwd(dir, sizeof dir) ? dir : "?");
    note = fopen("dtm_join.txt", "r");
    if (note) {
        printf("dtm_join.txt:\n");
        while ((c = fgetc(note)) != EOF) putchar(c);
        fclose(note);
    } else {
        printf("no dtm_join.txt: a plain start\n");
    }
    fflush(stdout);
    sleep(4);
    return 0;
}
