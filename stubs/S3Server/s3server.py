#!/usr/bin/env python3
"""Stand-in for the Amazon S3 service: answers the S3 REST calls the AWS SDK for .NET makes for the
Amazon S3 connector (list buckets, bucket ACL, list objects with prefix and delimiter, object metadata,
put object), path-style, keeping each bucket as a folder under --data. Requests signed with another
access key than --access-key are refused.

    python3 stubs/S3Server/s3server.py --data DIR --access-key KEY [--port N]

It prints "listening on http://127.0.0.1:PORT" once it is ready (port 0 picks a free port)."""
import argparse, datetime, hashlib, os, re, sys, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from xml.sax.saxutils import escape

NS = 'http://s3.amazonaws.com/doc/2006-03-01/'


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'

    def log_message(self, *args):
        pass

    def reply(self, status, body=b'', headers=None):
        if isinstance(body, str):
            body = ('<?xml version="1.0" encoding="UTF-8"?>' + body).encode()
        self.send_response(status)
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.send_header('Content-Length', str(len(body)) if self.command != 'HEAD' or status != 200 else (headers or {}).get('Content-Length', '0'))
        if body and self.command != 'HEAD':
            self.send_header('Content-Type', 'application/xml')
        self.end_headers()
        if self.command != 'HEAD':
            self.wfile.write(body)

    def error(self, status, code, message):
        self.reply(status, '<Error><Code>%s</Code><Message>%s</Message></Error>' % (code, escape(message)))

    def parse(self):
        url = urllib.parse.urlsplit(self.path)
        parts = url.path.lstrip('/').split('/', 1)
        bucket = urllib.parse.unquote(parts[0])
        key = urllib.parse.unquote(parts[1]) if len(parts) > 1 else ''
        return bucket, key, urllib.parse.parse_qs(url.query, keep_blank_values=True)

    def authorised(self):
        match = re.search(r'Credential=([^/]+)/', self.headers.get('Authorization', ''))
        if match and match.group(1) == self.server.access_key:
            return True
        self.error(403, 'InvalidAccessKeyId', 'The AWS access key Id you provided does not exist in our records.')
        return False

    def bucket_dir(self, bucket):
        path = os.path.join(self.server.data, bucket)
        return path if bucket and os.path.isdir(path) else None

    def object_path(self, bucket, key):
        return os.path.join(self.server.data, bucket, *key.split('/'))

    def do_GET(self):
        if not self.authorised():
            return
        bucket, key, query = self.parse()
        if not bucket:
            names = sorted(n for n in os.listdir(self.server.data) if os.path.isdir(os.path.join(self.server.data, n)))
            items = ''.join('<Bucket><Name>%s</Name><CreationDate>2026-01-01T00:00:00.000Z</CreationDate></Bucket>' % escape(n) for n in names)
            return self.reply(200, '<ListAllMyBucketsResult xmlns="%s"><Owner><ID>owner</ID><DisplayName>owner</DisplayName></Owner><Buckets>%s</Buckets></ListAllMyBucketsResult>' % (NS, items))
        root = self.bucket_dir(bucket)
        if root is None:
            return self.error(404, 'NoSuchBucket', 'The specified bucket does not exist')
        if 'acl' in query:
            return self.reply(200, '<AccessControlPolicy xmlns="%s"><Owner><ID>owner</ID><DisplayName>owner</DisplayName></Owner><AccessControlList><Grant><Grantee xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xsi:type="CanonicalUser"><ID>owner</ID><DisplayName>owner</DisplayName></Grantee><Permission>FULL_CONTROL</Permission></Grant></AccessControlList></AccessControlPolicy>' % NS)
        if key:
            path = self.object_path(bucket, key)
            if not os.path.isfile(path):
                return self.error(404, 'NoSuchKey', 'The specified key does not exist.')
            with open(path, 'rb') as f:
                data = f.read()
            self.send_response(200)
            self.send_header('Content-Length', str(len(data)))
            self.send_header('Content-Type', 'application/octet-stream')
            self.end_headers()
            return self.wfile.write(data)
        prefix = query.get('prefix', [''])[0]
        delimiter = query.get('delimiter', [''])[0]
        keys = []
        for folder, _, files in os.walk(root):
            for name in files:
                keys.append(os.path.relpath(os.path.join(folder, name), root).replace(os.sep, '/'))
        contents, prefixes = [], []
        for k in sorted(keys):
            if not k.startswith(prefix):
                continue
            rest = k[len(prefix):]
            if delimiter and delimiter in rest:
                common = prefix + rest[:rest.index(delimiter) + len(delimiter)]
                if common not in prefixes:
                    prefixes.append(common)
            else:
                contents.append(k)
        xml = ''.join('<Contents><Key>%s</Key><LastModified>%s</LastModified><ETag>&quot;%s&quot;</ETag><Size>%d</Size><StorageClass>STANDARD</StorageClass></Contents>'
                      % (escape(k), self.modified(bucket, k), self.etag(bucket, k), os.path.getsize(self.object_path(bucket, k))) for k in contents)
        xml += ''.join('<CommonPrefixes><Prefix>%s</Prefix></CommonPrefixes>' % escape(p) for p in prefixes)
        v2 = query.get('list-type', [''])[0] == '2'
        count = '<KeyCount>%d</KeyCount>' % (len(contents) + len(prefixes)) if v2 else '<Marker></Marker>'
        self.reply(200, '<ListBucketResult xmlns="%s"><Name>%s</Name><Prefix>%s</Prefix>%s<MaxKeys>1000</MaxKeys><Delimiter>%s</Delimiter><IsTruncated>false</IsTruncated>%s</ListBucketResult>'
                   % (NS, escape(bucket), escape(prefix), count, escape(delimiter), xml))

    def modified(self, bucket, key):
        stamp = os.path.getmtime(self.object_path(bucket, key))
        return datetime.datetime.utcfromtimestamp(stamp).strftime('%Y-%m-%dT%H:%M:%S.000Z')

    def etag(self, bucket, key):
        with open(self.object_path(bucket, key), 'rb') as f:
            return hashlib.md5(f.read()).hexdigest()

    def do_HEAD(self):
        if not self.authorised():
            return
        bucket, key, _ = self.parse()
        if self.bucket_dir(bucket) is None:
            return self.reply(404)
        if not key:
            return self.reply(200)
        path = self.object_path(bucket, key)
        if not os.path.isfile(path):
            return self.reply(404)
        self.reply(200, b'', {'Content-Length': str(os.path.getsize(path)), 'ETag': '"%s"' % self.etag(bucket, key),
                              'Last-Modified': datetime.datetime.utcfromtimestamp(os.path.getmtime(path)).strftime('%a, %d %b %Y %H:%M:%S GMT'),
                              'Content-Type': 'application/octet-stream'})

    def read_body(self):
        if self.headers.get('Transfer-Encoding', '').lower() == 'chunked':
            data = b''
            while True:
                size = int(self.rfile.readline().split(b';')[0].strip() or b'0', 16)
                data += self.rfile.read(size)
                self.rfile.readline()
                if size == 0:
                    break
        else:
            data = self.rfile.read(int(self.headers.get('Content-Length', '0')))
        if self.headers.get('x-amz-content-sha256', '').startswith('STREAMING-'):
            decoded, rest = b'', data
            while rest:
                header, rest = rest.split(b'\r\n', 1)
                size = int(header.split(b';')[0], 16)
                decoded, rest = decoded + rest[:size], rest[size + 2:]
                if size == 0:
                    break
            data = decoded
        return data

    def do_PUT(self):
        if not self.authorised():
            return
        bucket, key, _ = self.parse()
        data = self.read_body()
        if self.bucket_dir(bucket) is None:
            return self.error(404, 'NoSuchBucket', 'The specified bucket does not exist')
        path = self.object_path(bucket, key)
        os.makedirs(os.path.dirname(path), exist_ok=True)
        with open(path, 'wb') as f:
            f.write(data)
        self.reply(200, b'', {'ETag': '"%s"' % hashlib.md5(data).hexdigest()})


def main():
    parser = argparse.ArgumentParser()
    parser.add_argument('--data', required=True)
    parser.add_argument('--access-key', required=True)
    parser.add_argument('--port', type=int, default=0)
    args = parser.parse_args()
    os.makedirs(args.data, exist_ok=True)
    server = ThreadingHTTPServer(('127.0.0.1', args.port), Handler)
    server.data, server.access_key = os.path.abspath(args.data), args.access_key
    print('listening on http://127.0.0.1:%d' % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == '__main__':
    main()
