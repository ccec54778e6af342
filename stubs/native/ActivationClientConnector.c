/* Stand-in for ActivationClientConnector.dll, the client of the product's licence server.
 * There is no licence server here: every query and every activation or deactivation is refused. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

static int refuse(char16_t **error)
{
    static const char text[] = "The activation server refused the request.";
    *error = malloc(sizeof text * sizeof(char16_t));
    for (size_t i = 0; i < sizeof text; i++)
        (*error)[i] = (char16_t)text[i];
    return 0;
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
