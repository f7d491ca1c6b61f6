/* Stand-in for the vendor's native Russian morphology library InWF32ml.dll, and for kernel32's
   LoadLibraryW that loads it: plain, on a small text dictionary (insv_ru.lex beside this file),
   one lexeme a line, its PartOfSpeech number and then its forms, in UTF-8. Only the calls that
   QA_FindWordNET's FindWordAPI.GetWordForms makes are here; the build compiles it with gcc into
   libInWF32ml.so, and QA_FindWordNET.dll.config maps kernel32.dll to it. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdint.h>

/* The ErrorCode values of FindWordAPI. */
enum { None = 0, NoMainDict = 5, NotInDictInput = 7, NotRussianInput = 9, Uncorresponded = 10 };

typedef struct { short pos; int count; char **forms; } Lexeme;
typedef struct Session { int id; int count; Lexeme *lexemes; struct Session *next; } Session;

static Session *sessions;
static int lastId;

static Session *find(int id)
{
	Session *s = sessions;
	while (s->id != id)
		s = s->next;
	return s;
}

/* Its own handle when the path's file name is InWF32ml.dll, in any case; NULL otherwise. */
void *LoadLibraryW(const uint16_t *path)
{
	const uint16_t *name = path;
	char ascii[16];
	int n = 0;
	for (; *path; path++)
		if (*path == '\\' || *path == '/')
			name = path + 1;
	for (; name[n] && n < 15; n++)
		ascii[n] = name[n] < 128 ? (char)name[n] : '?';
	ascii[n] = 0;
	return name[n] == 0 && strcasecmp(ascii, "InWF32ml.dll") == 0 ? (void *)&sessions : NULL;
}

int WFInit(int *id)
{
	Session *s = calloc(1, sizeof *s);
	s->id = ++lastId;
	s->next = sessions;
	sessions = s;
	*id = s->id;
	return None;
}

int WFOpenMdt(int id, const char *path)
{
	Session *s = find(id);
	char line[4096];
	FILE *f = fopen(path, "r");
	if (f == NULL)
		return NoMainDict;
	while (fgets(line, sizeof line, f)) {
		char *word = strtok(line, " \t\r\n");
		Lexeme *l;
		if (word == NULL)
			continue;
		s->lexemes = realloc(s->lexemes, (s->count + 1) * sizeof *s->lexemes);
		l = &s->lexemes[s->count++];
		l->pos = (short)atoi(word);
		l->count = 0;
		l->forms = NULL;
		while ((word = strtok(NULL, " \t\r\n")) != NULL) {
			l->forms = realloc(l->forms, (l->count + 1) * sizeof *l->forms);
			l->forms[l->count++] = strdup(word);
		}
	}
	fclose(f);
	return None;
}

int WFCloseMdt(int id)
{
	Session *s = find(id);
	for (int i = 0; i < s->count; i++) {
		for (int j = 0; j < s->lexemes[i].count; j++)
			free(s->lexemes[i].forms[j]);
		free(s->lexemes[i].forms);
	}
	free(s->lexemes);
	s->lexemes = NULL;
	s->count = 0;
	return None;
}

int WFTerminate(int id)
{
	Session **p = &sessions;
	while ((*p)->id != id)
		p = &(*p)->next;
	Session *s = *p;
	*p = s->next;
	free(s);
	return None;
}

/* Writes a UTF-8 word in windows-1251, ended by a zero byte; returns the byte after it. */
static unsigned char *to1251(const unsigned char *word, unsigned char *out)
{
	while (*word) {
		if (*word < 0x80) {
			*out++ = *word++;
			continue;
		}
		int code = ((word[0] & 0x1F) << 6) | (word[1] & 0x3F);
		word += 2;
		if (code >= 0x410 && code <= 0x44F)
			*out++ = (unsigned char)(0xC0 + code - 0x410);
		else
			*out++ = code == 0x401 ? 0xA8 : code == 0x451 ? 0xB8 : '?';
	}
	*out++ = 0;
	return out;
}

/* The forms of the lexeme of that part of speech that holds the word. */
int WFAllForms(int id, const char *word, short partOfSpeech, unsigned char *outputWordForms, int doFullOutput)
{
	Session *s = find(id);
	int found = 0;
	if (strchr(word, 0xD0) == NULL && strchr(word, 0xD1) == NULL)
		return NotRussianInput;
	for (int i = 0; i < s->count; i++) {
		Lexeme *l = &s->lexemes[i];
		for (int j = 0; j < l->count; j++) {
			if (strcmp(l->forms[j], word) != 0)
				continue;
			found = 1;
			if (l->pos == partOfSpeech) {
				for (int k = 0; k < l->count; k++)
					outputWordForms = to1251((const unsigned char *)l->forms[k], outputWordForms);
				return None;
			}
		}
	}
	return found ? Uncorresponded : NotInDictInput;
}
