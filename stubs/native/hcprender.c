/* Stand-in for the vendor's native renderer hcprender: keeps the options it is given and writes the job file unchanged to the output file. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

enum
{
    RENDER_RESULT_OK = 0,
    RENDER_RESULT_IO_ERROR = 1
};

struct extra_option
{
    char *name;
    char *value;
    struct extra_option *next;
};

struct hcprender_context
{
    int context_type;
    char *output_file;
    int output_type;
    int duplex;
    int grayscale;
    int copies;
    struct extra_option *extra_options;
};

void *hcprender_new_context(int context_type)
{
    struct hcprender_context *context = calloc(1, sizeof(struct hcprender_context));

    context->context_type = context_type;
    context->copies = 1;

    return context;
}

void hcprender_set_output_file(void *context, const char *filename)
{
    struct hcprender_context *c = context;

    free(c->output_file);
    c->output_file = strdup(filename);
}

void hcprender_set_output_type(void *context, int type)
{
    ((struct hcprender_context *)context)->output_type = type;
}

void hcprender_set_duplex(void *context, int type)
{
    ((struct hcprender_context *)context)->duplex = type;
}

void hcprender_set_grayscale(void *context, int flag)
{
    ((struct hcprender_context *)context)->grayscale = flag;
}

int hcprender_set_copies(void *context, int copies)
{
    ((struct hcprender_context *)context)->copies = copies;

    return 0;
}

void hcprender_set_extra_option(void *context, const char *name, const char *value)
{
    struct hcprender_context *c = context;
    struct extra_option *option = malloc(sizeof(struct extra_option));

    option->name = strdup(name);
    option->value = strdup(value);
    option->next = c->extra_options;
    c->extra_options = option;
}

void hcprender_free_context(void *context)
{
    struct hcprender_context *c = context;

    while (c->extra_options != NULL)
    {
        struct extra_option *next = c->extra_options->next;

        free(c->extra_options->name);
        free(c->extra_options->value);
        free(c->extra_options);
        c->extra_options = next;
    }

    free(c->output_file);
    free(c);
}

int hcprender_render(void *context, int vendor, const char *filename)
{
    struct hcprender_context *c = context;
    char buffer[65536];
    size_t length;
    int result = RENDER_RESULT_OK;
    FILE *input = fopen(filename, "rb");
    FILE *output;

    if (input == NULL)
    {
        return RENDER_RESULT_IO_ERROR;
    }

    output = fopen(c->output_file, "wb");

    if (output == NULL)
    {
        fclose(input);

        return RENDER_RESULT_IO_ERROR;
    }

    while ((length = fread(buffer, 1, sizeof(buffer), input)) > 0)
    {
        if (fwrite(buffer, 1, length, output) != length)
        {
            result = RENDER_RESULT_IO_ERROR;
            break;
        }
    }

    if (ferror(input))
    {
        result = RENDER_RESULT_IO_ERROR;
    }

    if (fclose(output) != 0)
    {
        result = RENDER_RESULT_IO_ERROR;
    }

    fclose(input);

    return result;
}
