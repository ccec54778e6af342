/* Stand-in for ActivationClientConnector.dll, the client of the product's licence server.
 * There is no licence server here: every query and every activation or deactivation is refused. */
#include "utf16.h"

static int refuse(char16_t **error)
{
    return fail(error, "The activation server refused the request.");
}

int getActivationState(uint32_t *state, int64_t *expirationTime, char16_t **error)
{
    *state = 0;
    *expirationTime = -1;
    return refuse(error) - 1;
}

int getLocalActivationState(uint32_t *state, int64_t *expirationTime, char16_t **error)
{
    return getActivationState(state, expirationTime, error);
}

int activate(const char *emailAddress, const char *productKey, char16_t **error)
{
    (void)emailAddress; (void)productKey;
    return refuse(error) - 1;
}

int deactivate(const char *emailAddress, const char *productKey, char16_t **error)
{
    return activate(emailAddress, productKey, error);
}

int getProductKey(char16_t **productKey, char16_t **error)
{
    *productKey = NULL;
    return refuse(error);
}

int getEmailAddress(char16_t **emailAddress, char16_t **error)
{
    return getProductKey(emailAddress, error);
}

static int refuse_number(uint32_t *number, char16_t **error)
{
    *number = 0;
    return refuse(error);
}

int getNumberOfCustomers(uint32_t *number, char16_t **error) { return refuse_number(number, error); }
int getNumberOfActivations(uint32_t *number, char16_t **error) { return refuse_number(number, error); }
int getNumberOfProductKeys(uint32_t *number, char16_t **error) { return refuse_number(number, error); }

void deleteString(char16_t **pointer)
{
    free(*pointer);
    *pointer = NULL;
}
