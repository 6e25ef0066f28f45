/*
 * Stand-in for Windows' Ole32.dll, built into libOle32.so beside ToolboxInstaller.exe.
 * It holds only CoRegisterMessageFilter: it keeps the registered message filter and hands
 * back the one registered before, by COM's reference rules.
 */
#include <stddef.h>

typedef struct IUnknown IUnknown;
typedef struct
{
	long (*QueryInterface)(IUnknown *self, const void *iid, void **object);
	unsigned long (*AddRef)(IUnknown *self);
	unsigned long (*Release)(IUnknown *self);
} IUnknownVtbl;
struct IUnknown
{
	const IUnknownVtbl *lpVtbl;
};

static IUnknown *sRegisteredFilter = NULL;

/* The filter kept here gets a reference of its own; the reference of the filter handed back
 * passes to the caller. */
int CoRegisterMessageFilter(IUnknown *newFilter, IUnknown **oldFilter)
{
	if (newFilter != NULL)
		newFilter->lpVtbl->AddRef(newFilter);
	*oldFilter = sRegisteredFilter;
	sRegisteredFilter = newFilter;
	return 0;
}
