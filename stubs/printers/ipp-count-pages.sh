#!/bin/sh
# Stands in for a printer device's engine: ippeveprinter runs it for each received document <file>; it reports the
# pages (PostScript "%%Page:" comments or PDF page objects, at least 1) as job-impressions and job-impressions-completed.
file=$1
pages=$(grep -a -c '^%%Page:' "$file")
if [ "$pages" -eq 0 ]; then
    pages=$(grep -a -o '/Type */Page[^s]' "$file" | wc -l)
fi
if [ "$pages" -eq 0 ]; then
    pages=1
fi
echo "ATTR: job-impressions=$pages job-impressions-completed=$pages" >&2
