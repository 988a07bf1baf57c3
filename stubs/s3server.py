#!/usr/bin/env python3
# s3server.py - a small stand-in for Amazon S3, used to try and test S3 Sync on a machine that
# cannot reach Amazon. It answers the S3 REST calls the program makes: path-style URLs, signature
# version 2 and 4, list/put/get/head/copy/delete, multipart uploads, Glacier restore.
# Python 3 standard library only.
#
#   python3 stubs/s3server.py --port PORT --root DIR --bucket NAME [--bucket NAME2]
#       --access-key ID --secret-key SECRET [--restore-seconds N]
#
# On-disk layout (an object exists when its metadata file exists):
#   bytes of key K in bucket B:  DIR/B/K ("/" in K separates folders, names kept as is), and
#                                DIR/B/K + ".folder" when K ends in "/" ("a/" -> DIR/B/a/.folder)
#   metadata of key K:           the bytes file + ".meta.json", a JSON object with Key, Size, ETag,
#                                LastModified (epoch seconds), ContentType, StorageClass,
#                                Meta (x-amz-meta-* headers), RestoreStarted (epoch seconds or null)
#   multipart uploads:           DIR/.uploads/<uploadId>/info.json, NNNNN.part, NNNNN.json
#   temporary files:             DIR/.tmp/ (emptied at start)
# Keys this layout cannot hold (an empty, "." or ".." segment, a segment ".folder" or ending in
# ".meta.json", a name used both as file and folder, e.g. "a" and "a/b") get 400 InvalidArgument.
import argparse, base64, email.utils, hashlib, hmac, json, os, re, secrets, shutil, signal, sys
import tempfile, threading, time, traceback
import xml.etree.ElementTree as ET
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import quote, unquote
from xml.sax.saxutils import escape

NS = 'http://s3.amazonaws.com/doc/2006-03-01/'
META, FOLDER = '.meta.json', '.folder'
SUBRESOURCES = {'acl', 'cors', 'delete', 'lifecycle', 'location', 'logging', 'notification',
                'partNumber', 'policy', 'requestPayment', 'restore', 'tagging', 'torrent',
                'uploadId', 'uploads', 'versionId', 'versioning', 'versions', 'website'}
ERRORS = {
    'AccessDenied': (403, 'Access Denied'),
    'AuthorizationHeaderMalformed': (400, 'The authorization header is malformed.'),
    'BadDigest': (400, 'The Content-MD5 you specified did not match what we received.'),
    'InternalError': (500, 'We encountered an internal error. Please try again.'),
    'InvalidAccessKeyId': (403, 'The AWS Access Key Id you provided does not exist in our '
                                'records.'),
    'InvalidArgument': (400, 'Invalid Argument'),
    'InvalidDigest': (400, 'The Content-MD5 you specified was invalid.'),
    'InvalidObjectState': (403, "The operation is not valid for the object's storage class."),
    'InvalidPart': (400, 'One or more of the specified parts could not be found, or the specified '
                         "entity tag did not match the part's entity tag."),
    'InvalidPartOrder': (400, 'The list of parts was not in ascending order.'),
    'InvalidRange': (416, 'The requested range is not satisfiable'),
    'MalformedXML': (400, 'The XML you provided was not well-formed.'),
    'NoSuchBucket': (404, 'The specified bucket does not exist.'),
    'NoSuchKey': (404, 'The specified key does not exist.'),
    'NoSuchUpload': (404, 'The specified upload does not exist.'),
    'NotImplemented': (501, 'A header or query you provided implies functionality that is not '
                            'implemented.'),
    'RestoreAlreadyInProgress': (409, 'Object restore is already in progress.'),
    'SignatureDoesNotMatch': (403, 'The request signature we calculated does not match the '
                                   'signature you provided. Check your key and signing method.'),
    'XAmzContentSHA256Mismatch': (400, "The provided 'x-amz-content-sha256' header does not match "
                                       'what was computed.'),
}
LOCK = threading.Lock()  # guards every change of objects, metadata and uploads on disk
CFG = None               # command line arguments


class S3Error(Exception):
    def __init__(self, code, message=None, **extra):
        self.status, default = ERRORS[code]
        self.code, self.message, self.extra = code, message or default, extra
        super().__init__(self.message)


def x(tag, value):
    return '<%s>%s</%s>' % (tag, escape(str(value)), tag)


def iso(t):
    return time.strftime('%Y-%m-%dT%H:%M:%S', time.gmtime(t)) + '.%03dZ' % (int(t * 1000) % 1000)


def rfc1123(t):
    return email.utils.formatdate(t, usegmt=True)


def split_query(raw):
    for part in raw.split('&'):
        if part:
            name, eq, value = part.partition('=')
            yield unquote(name), (unquote(value) if eq else None)


def canonical_query(raw):
    return '&'.join('%s=%s' % p for p in sorted(
        (quote(n, safe=''), quote(v or '', safe='')) for n, v in split_query(raw)))


def tmp_file():
    return tempfile.mkstemp(dir=os.path.join(CFG.root, '.tmp'))


def read_json(path):
    try:
        with open(path, encoding='utf-8') as f:
            return json.load(f)
    except (FileNotFoundError, NotADirectoryError):
        return None


def write_json(path, obj):
    fd, tmp = tmp_file()
    with os.fdopen(fd, 'w', encoding='utf-8') as f:
        json.dump(obj, f, ensure_ascii=False, indent=1)
    os.replace(tmp, path)


# ---------- objects on disk ----------

def obj_path(bucket, key):
    """The file holding key's bytes, or None when the layout cannot hold this key."""
    segs = key.split('/')
    names = segs if segs[-1] else segs[:-1]
    if not names or '\0' in key or any(
            n in ('', '.', '..', FOLDER) or n.endswith(META) for n in names):
        return None
    return os.path.join(CFG.root, bucket, *names, *([] if segs[-1] else [FOLDER]))


def writable_path(bucket, key):
    path = obj_path(bucket, key)
    if path is None:
        raise S3Error('InvalidArgument', 'This S3 stub cannot store a key named like this.',
                      Key=key)
    return path


def object_attrs(headers):
    return {'ContentType': headers.get('Content-Type'),
            'StorageClass': headers.get('x-amz-storage-class') or 'STANDARD',
            'Meta': {k.lower(): v for k, v in headers.items()
                     if k.lower().startswith('x-amz-meta-')}}


def commit(path, tmp, meta):
    """Move a finished temp file into place as the object's bytes and write its metadata."""
    with LOCK:
        meta['LastModified'] = time.time()
        try:
            os.makedirs(os.path.dirname(path), exist_ok=True)
            os.replace(tmp, path)
            write_json(path + META, meta)
        except OSError as e:
            raise S3Error('InvalidArgument', 'This S3 stub cannot store this key: ' + e.strerror,
                          Key=meta['Key'])
    return meta


def open_object(bucket, key):
    """(metadata, open file) of an object, or 404 NoSuchKey."""
    path = obj_path(bucket, key)
    with LOCK:
        meta = read_json(path + META) if path else None
        if meta is None:
            raise S3Error('NoSuchKey', Key=key)
        return meta, open(path, 'rb')


def delete_object(bucket, key):
    path, top = obj_path(bucket, key), os.path.join(CFG.root, bucket)
    if path is None:
        return
    with LOCK:
        try:
            os.remove(path + META)
            os.remove(path)
        except OSError:
            pass
        d = os.path.dirname(path)
        while len(d) > len(top):  # remove the folders this leaves empty
            try:
                os.rmdir(d)
            except OSError:
                break
            d = os.path.dirname(d)


def list_objects(bucket, prefix):
    """Metadata of all objects whose key starts with prefix, in byte order of the keys."""
    top = start = os.path.join(CFG.root, bucket)
    dirs = prefix.rpartition('/')[0].split('/')
    if dirs != [''] and '\0' not in prefix and all(s not in ('', '.', '..') for s in dirs):
        start = os.path.join(top, *dirs)
    found = []
    for d, _, files in os.walk(start):
        for f in files:
            meta = read_json(os.path.join(d, f)) if f.endswith(META) else None
            if meta and meta['Key'].startswith(prefix):
                found.append(meta)
    return sorted(found, key=lambda m: m['Key'].encode('utf-8'))


def restore_state(meta):
    """(None | 'ongoing' | 'done', expiry time) of an object's Glacier restore."""
    started = meta.get('RestoreStarted')
    if started is None:
        return None, None
    done = started + CFG.restore_seconds
    return ('ongoing', None) if time.time() < done else ('done', done + 2 * 86400)


# ---------- multipart uploads on disk ----------

def get_upload(bucket, key, q):
    uid = q.get('uploadId') or ''
    d = os.path.join(CFG.root, '.uploads', uid)
    info = read_json(os.path.join(d, 'info.json')) if re.fullmatch('[0-9a-f]{32}', uid) else None
    if not info or info['Bucket'] != bucket or info['Key'] != key:
        raise S3Error('NoSuchUpload', UploadId=uid)
    return d, info


def remove_upload(d):
    trash = tempfile.mkdtemp(dir=os.path.join(CFG.root, '.tmp'))
    with LOCK:
        os.rename(d, os.path.join(trash, 'upload'))
    shutil.rmtree(trash, ignore_errors=True)


def xml_child(el, name):
    return next(((c.text or '').strip() for c in el if c.tag.rsplit('}', 1)[-1] == name), None)


def sign(key, msg, algo=hashlib.sha256):
    return hmac.new(key, msg.encode('utf-8'), algo).digest()


class Handler(BaseHTTPRequestHandler):
    protocol_version = 'HTTP/1.1'
    server_version = 'S3Stub'
    timeout = 300

    # ---------- authentication ----------

    def authenticate(self, raw_path, raw_query, q):
        auth, h = self.headers.get('Authorization'), self.headers
        if not auth:
            raise S3Error('AccessDenied')
        canon_path = quote(unquote(raw_path), safe='/')
        if auth.startswith('AWS4-HMAC-SHA256 '):
            try:
                f = dict(p.strip().split('=', 1) for p in auth[17:].split(','))
                cred, signed, given = f['Credential'].split('/'), f['SignedHeaders'], f['Signature']
                assert len(cred) == 5
            except (ValueError, KeyError, AssertionError):
                raise S3Error('AuthorizationHeaderMalformed')
            if cred[0] != CFG.access_key:
                raise S3Error('InvalidAccessKeyId', AWSAccessKeyId=cred[0])
            payload = h.get('x-amz-content-sha256', '')
            headers = ''.join('%s:%s\n' % (n, ','.join(' '.join(v.split())
                                                       for v in h.get_all(n, [])))
                              for n in signed.split(';'))
            creq = '\n'.join([self.command, canon_path, canonical_query(raw_query), headers,
                              signed, payload])
            sts = '\n'.join(['AWS4-HMAC-SHA256', h.get('x-amz-date', ''), '/'.join(cred[1:]),
                             hashlib.sha256(creq.encode('utf-8')).hexdigest()])
            k = ('AWS4' + CFG.secret_key).encode('utf-8')
            for part in cred[1:]:  # date, region, service, "aws4_request"
                k = sign(k, part)
            if not hmac.compare_digest(sign(k, sts).hex(), given):
                raise S3Error('SignatureDoesNotMatch', AWSAccessKeyId=cred[0], StringToSign=sts,
                              SignatureProvided=given, CanonicalRequest=creq)
            if payload not in ('UNSIGNED-PAYLOAD', self.body_sha256):
                raise S3Error('XAmzContentSHA256Mismatch', ClientComputedContentSHA256=payload,
                              S3ComputedContentSHA256=self.body_sha256)
            return
        m = re.fullmatch(r'AWS ([^:\s]+):(\S+)', auth.strip())
        if not m:
            raise S3Error('InvalidArgument', 'Unsupported Authorization Type')
        if m[1] != CFG.access_key:
            raise S3Error('InvalidAccessKeyId', AWSAccessKeyId=m[1])
        amz = {n.lower(): ','.join(v.strip() for v in h.get_all(n))
               for n in h.keys() if n.lower().startswith('x-amz-')}
        subs = '&'.join(n if not v else '%s=%s' % (n, v)
                        for n, v in sorted(q.items()) if n in SUBRESOURCES)
        sts = '%s\n%s\n%s\n%s\n' % (self.command, h.get('Content-MD5', ''),
                                    h.get('Content-Type', ''),
                                    '' if 'x-amz-date' in amz else h.get('Date', ''))
        sts += ''.join('%s:%s\n' % kv for kv in sorted(amz.items()))
        # a bucket may be signed as "/bucket" or "/bucket/", both are accepted
        for path in [canon_path] + ([canon_path + '/'] if canon_path.count('/') == 1 else []):
            resource = path + ('?' + subs if subs else '')
            sig = base64.b64encode(sign(CFG.secret_key.encode('utf-8'), sts + resource,
                                        hashlib.sha1)).decode()
            if hmac.compare_digest(sig, m[2]):
                return
        raise S3Error('SignatureDoesNotMatch', AWSAccessKeyId=m[1],
                      StringToSign=sts + canon_path + ('?' + subs if subs else ''),
                      SignatureProvided=m[2])

    # ---------- request plumbing ----------

    def log_request(self, code='-', size='-'):
        sys.stderr.write('%s %s %s\n' % (self.command, self.path, code))

    def log_message(self, fmt, *args):
        sys.stderr.write((fmt % args) + '\n')

    def read_body(self):
        """Store the request body in a temp file, computing its MD5 and SHA-256."""
        md5, sha = hashlib.md5(), hashlib.sha256()
        if 'chunked' in self.headers.get('Transfer-Encoding', '').lower():
            self.close_connection = True
            raise S3Error('NotImplemented', 'Transfer-Encoding chunked is not supported.')
        try:
            n = self.body_size = int(self.headers.get('Content-Length') or 0)
        except ValueError:
            self.close_connection = True
            raise S3Error('InvalidArgument', 'Bad Content-Length.')
        if n or self.command in ('PUT', 'POST'):
            fd, self.body_path = tmp_file()
            with os.fdopen(fd, 'wb') as f:
                while n > 0:
                    chunk = self.rfile.read(min(n, 1 << 20))
                    if not chunk:
                        raise ConnectionError('request body cut short')
                    md5.update(chunk)
                    sha.update(chunk)
                    f.write(chunk)
                    n -= len(chunk)
        self.body_md5, self.body_sha256 = md5.digest(), sha.hexdigest()

    def check_md5(self):
        given = self.headers.get('Content-MD5')
        if given is not None:
            try:
                digest = base64.b64decode(given, validate=True)
            except ValueError:
                raise S3Error('InvalidDigest')
            if digest != self.body_md5:
                raise S3Error('BadDigest', ExpectedDigest=given)

    def send(self, status, body=b'', headers=(), length=None):
        self.sent = True
        self.send_response(status)
        for k, v in headers:
            self.send_header(k, v)
        if body:
            self.send_header('Content-Type', 'application/xml')
        self.send_header('Content-Length', str(len(body) if length is None else length))
        self.send_header('x-amz-request-id', self.request_id)
        self.end_headers()
        if body and self.command != 'HEAD':
            self.wfile.write(body)

    def send_xml(self, root, inner, status=200):
        self.send(status, ('<?xml version="1.0" encoding="UTF-8"?>\n<%s xmlns="%s">%s</%s>'
                           % (root, NS, inner, root)).encode('utf-8'))

    def send_error_xml(self, e):
        if self.command == 'HEAD':  # no body for HEAD
            return self.send(e.status)
        inner = x('Code', e.code) + x('Message', e.message)
        inner += ''.join(x(k, v) for k, v in e.extra.items()) + x('RequestId', self.request_id)
        self.send(e.status, ('<?xml version="1.0" encoding="UTF-8"?>\n<Error>%s</Error>'
                             % inner).encode('utf-8'))

    def handle_request(self):
        self.sent, self.body_path, self.request_id = False, None, secrets.token_hex(8).upper()
        try:
            raw_path, _, raw_query = self.path.partition('?')
            q = dict(split_query(raw_query))
            self.read_body()
            self.authenticate(raw_path, raw_query, q)
            bucket, _, key = unquote(raw_path)[1:].partition('/')
            if bucket and bucket not in CFG.bucket:
                raise S3Error('NoSuchBucket', BucketName=bucket)
            routes = OBJECT_ROUTES if key else BUCKET_ROUTES
            route = routes.get((self.command, frozenset(q) & SUBRESOURCES))
            if not bucket or route is None:
                raise S3Error('NotImplemented')
            route(self, bucket, key, q)
        except ConnectionError:
            self.close_connection = True
        except Exception as e:
            if not isinstance(e, S3Error):
                traceback.print_exc()
                e = S3Error('InternalError', str(e))
            if self.sent or e.status == 500:
                self.close_connection = True
            if not self.sent:
                self.send_error_xml(e)
        finally:
            if self.body_path and os.path.exists(self.body_path):
                os.remove(self.body_path)

    do_GET = do_HEAD = do_PUT = do_POST = do_DELETE = do_PATCH = do_OPTIONS = handle_request

    # ---------- bucket operations ----------

    def get_location(self, bucket, key, q):
        self.send_xml('LocationConstraint', '')  # empty: us-east-1

    def list_bucket(self, bucket, key, q):
        prefix, marker = q.get('prefix') or '', q.get('marker') or ''
        delim = q.get('delimiter') or ''  # the client sends an empty delimiter for none
        try:
            max_keys = int(q.get('max-keys') or 1000)
        except ValueError:
            raise S3Error('InvalidArgument', 'max-keys must be an integer.')
        bmarker, contents, prefixes, last, truncated = marker.encode('utf-8'), [], [], '', False
        for m in list_objects(bucket, prefix):
            k, cp = m['Key'], None
            if k.encode('utf-8') <= bmarker:
                continue
            i = k.find(delim, len(prefix)) if delim else -1
            if i >= 0:
                cp = k[:i + len(delim)]
                if cp.encode('utf-8') <= bmarker or (prefixes and prefixes[-1] == cp):
                    continue
            if len(contents) + len(prefixes) >= max_keys:
                truncated = True
                break
            (prefixes if cp else contents).append(cp or m)
            last = cp or k
        out = x('Name', bucket) + x('Prefix', prefix) + x('Marker', marker)
        out += x('NextMarker', last) if delim and truncated else ''
        out += x('MaxKeys', max_keys) + (x('Delimiter', delim) if delim else '')
        out += x('IsTruncated', 'true' if truncated else 'false')
        out += ''.join('<Contents>%s%s%s%s%s</Contents>' % (
            x('Key', m['Key']), x('LastModified', iso(m['LastModified'])),
            x('ETag', '"%s"' % m['ETag']), x('Size', m['Size']),
            x('StorageClass', m['StorageClass'])) for m in contents)
        out += ''.join('<CommonPrefixes>%s</CommonPrefixes>' % x('Prefix', p) for p in prefixes)
        self.send_xml('ListBucketResult', out)

    def list_uploads(self, bucket, key, q):
        top = os.path.join(CFG.root, '.uploads')
        ups = [u for u in (read_json(os.path.join(top, d, 'info.json')) for d in os.listdir(top))
               if u and u['Bucket'] == bucket]
        ups.sort(key=lambda u: (u['Key'].encode('utf-8'), u['Initiated']))
        self.send_xml('ListMultipartUploadsResult', x('Bucket', bucket) + x('IsTruncated', 'false')
                      + ''.join('<Upload>%s%s%s%s</Upload>' % (
                          x('Key', u['Key']), x('UploadId', u['UploadId']),
                          x('StorageClass', u['StorageClass']), x('Initiated', iso(u['Initiated'])))
                          for u in ups))

    # ---------- object operations ----------

    def put_object(self, bucket, key, q):
        if 'x-amz-copy-source' in self.headers:
            return self.copy_object(bucket, key)
        path = writable_path(bucket, key)
        self.check_md5()
        meta = commit(path, self.body_path, dict(object_attrs(self.headers), Key=key,
                      Size=self.body_size, ETag=self.body_md5.hex(), RestoreStarted=None))
        self.send(200, headers=[('ETag', '"%s"' % meta['ETag'])])

    def copy_object(self, bucket, key):
        path = writable_path(bucket, key)
        src = unquote(self.headers['x-amz-copy-source'].partition('?')[0])
        src_bucket, _, src_key = (src[1:] if src.startswith('/') else src).partition('/')
        if src_bucket not in CFG.bucket:
            raise S3Error('NoSuchBucket', BucketName=src_bucket)
        src_meta, f = open_object(src_bucket, src_key)
        md5, (fd, tmp) = hashlib.md5(), tmp_file()
        with f, os.fdopen(fd, 'wb') as out:
            for chunk in iter(lambda: f.read(1 << 20), b''):
                md5.update(chunk)
                out.write(chunk)
        if self.headers.get('x-amz-metadata-directive', 'COPY').upper() == 'REPLACE':
            attrs = object_attrs(self.headers)
        else:
            attrs = {k: src_meta[k] for k in ('ContentType', 'StorageClass', 'Meta')}
            attrs['StorageClass'] = self.headers.get('x-amz-storage-class') or attrs['StorageClass']
        meta = commit(path, tmp, dict(attrs, Key=key, Size=src_meta['Size'], ETag=md5.hexdigest(),
                                      RestoreStarted=None))
        self.send_xml('CopyObjectResult', x('LastModified', iso(meta['LastModified']))
                      + x('ETag', '"%s"' % meta['ETag']))

    def get_object(self, bucket, key, q):  # GET and HEAD
        meta, f = open_object(bucket, key)
        with f:
            size, glacier = meta['Size'], meta['StorageClass'] == 'GLACIER'
            state, expiry = restore_state(meta)
            if self.command == 'GET' and glacier and state != 'done':
                raise S3Error('InvalidObjectState', StorageClass='GLACIER')
            headers = [('Last-Modified', rfc1123(meta['LastModified'])),
                       ('ETag', '"%s"' % meta['ETag']), ('Accept-Ranges', 'bytes'),
                       ('Content-Type', meta['ContentType'] or 'binary/octet-stream')]
            headers += sorted(meta['Meta'].items())
            if meta['StorageClass'] != 'STANDARD':
                headers.append(('x-amz-storage-class', meta['StorageClass']))
            if glacier and state:
                headers.append(('x-amz-restore', 'ongoing-request="true"' if state == 'ongoing' else
                                'ongoing-request="false", expiry-date="%s"' % rfc1123(expiry)))
            status, start, end = 200, 0, size - 1
            m = re.fullmatch(r'bytes=(\d*)-(\d*)', self.headers.get('Range', '').strip())
            if self.command == 'GET' and m and (m[1] or m[2]):
                if m[1]:
                    start, end = int(m[1]), min(int(m[2] or size - 1), size - 1)
                else:  # bytes=-N: the last N bytes
                    start = max(size - int(m[2]), 0) if int(m[2]) else size
                if start >= size:
                    raise S3Error('InvalidRange', RangeRequested=m[0], ActualObjectSize=size)
                if start <= end:
                    status = 206
                    headers.append(('Content-Range', 'bytes %d-%d/%d' % (start, end, size)))
                else:  # like S3, a range that ends before it starts is ignored
                    start, end = 0, size - 1
            self.send(status, headers=headers, length=end - start + 1)
            if self.command == 'GET':
                f.seek(start)
                left = end - start + 1
                while left > 0:
                    chunk = f.read(min(left, 1 << 20))
                    if not chunk:
                        raise ConnectionError('object file shorter than its metadata says')
                    self.wfile.write(chunk)
                    left -= len(chunk)

    def delete(self, bucket, key, q):
        delete_object(bucket, key)
        self.send(204)

    def restore(self, bucket, key, q):
        path = obj_path(bucket, key)
        with LOCK:
            meta = read_json(path + META) if path else None
            if meta is None:
                raise S3Error('NoSuchKey', Key=key)
            if meta['StorageClass'] != 'GLACIER':
                raise S3Error('InvalidObjectState', 'Restore is not allowed for the object\'s '
                              'current storage class.')
            state = restore_state(meta)[0]
            if state == 'ongoing':
                raise S3Error('RestoreAlreadyInProgress')
            if state is None:
                meta['RestoreStarted'] = time.time()
                write_json(path + META, meta)
        self.send(200 if state == 'done' else 202)

    # ---------- multipart uploads ----------

    def initiate_upload(self, bucket, key, q):
        writable_path(bucket, key)
        uid = secrets.token_hex(16)
        d = os.path.join(CFG.root, '.uploads', uid)
        os.makedirs(d)
        write_json(os.path.join(d, 'info.json'), dict(object_attrs(self.headers), Bucket=bucket,
                                                      Key=key, UploadId=uid, Initiated=time.time()))
        self.send_xml('InitiateMultipartUploadResult',
                      x('Bucket', bucket) + x('Key', key) + x('UploadId', uid))

    def upload_part(self, bucket, key, q):
        d, _ = get_upload(bucket, key, q)
        n = int(q['partNumber']) if re.fullmatch(r'\d{1,5}', q['partNumber'] or '') else 0
        if not 1 <= n <= 10000:
            raise S3Error('InvalidArgument', 'Part number must be an integer between 1 and 10000, '
                          'inclusive.')
        self.check_md5()
        etag = self.body_md5.hex()
        with LOCK:
            if not os.path.isdir(d):
                raise S3Error('NoSuchUpload')
            os.replace(self.body_path, os.path.join(d, '%05d.part' % n))
            write_json(os.path.join(d, '%05d.json' % n), {
                'PartNumber': n, 'ETag': etag, 'Size': self.body_size, 'LastModified': time.time()})
        self.send(200, headers=[('ETag', '"%s"' % etag)])

    def list_parts(self, bucket, key, q):
        d, info = get_upload(bucket, key, q)
        try:
            marker = int(q.get('part-number-marker') or 0)
            max_parts = int(q.get('max-parts') or 1000)
        except ValueError:
            raise S3Error('InvalidArgument', 'max-parts and part-number-marker must be integers.')
        parts = [read_json(os.path.join(d, f)) for f in sorted(os.listdir(d))
                 if re.fullmatch(r'\d{5}\.json', f)]
        parts = [p for p in parts if p and p['PartNumber'] > marker]
        page = parts[:max_parts]
        out = x('Bucket', bucket) + x('Key', key) + x('UploadId', info['UploadId'])
        out += x('PartNumberMarker', marker)
        out += x('NextPartNumberMarker', page[-1]['PartNumber'] if page else marker)
        out += x('MaxParts', max_parts) + x('IsTruncated', str(len(parts) > max_parts).lower())
        out += x('StorageClass', info['StorageClass']) + ''.join(
            '<Part>%s%s%s%s</Part>' % (x('PartNumber', p['PartNumber']),
                                       x('LastModified', iso(p['LastModified'])),
                                       x('ETag', '"%s"' % p['ETag']), x('Size', p['Size']))
            for p in page)
        self.send_xml('ListPartsResult', out)

    def complete_upload(self, bucket, key, q):
        d, info = get_upload(bucket, key, q)
        try:
            listed = [(int(xml_child(el, 'PartNumber')), (xml_child(el, 'ETag') or '').strip('"'))
                      for el in ET.parse(self.body_path).getroot().iter()
                      if el.tag.rsplit('}', 1)[-1] == 'Part']
            assert listed
        except (ET.ParseError, TypeError, ValueError, AssertionError):
            raise S3Error('MalformedXML')
        if any(b[0] <= a[0] for a, b in zip(listed, listed[1:])):
            raise S3Error('InvalidPartOrder')
        parts = []
        for n, etag in listed:
            p = read_json(os.path.join(d, '%05d.json' % n))
            if not p or p['ETag'] != etag.lower():
                raise S3Error('InvalidPart', PartNumber=n, ETag=etag)
            parts.append(p)
        fd, tmp = tmp_file()
        with os.fdopen(fd, 'wb') as out:
            for p in parts:
                with open(os.path.join(d, '%05d.part' % p['PartNumber']), 'rb') as f:
                    shutil.copyfileobj(f, out, 1 << 20)
        etag = '%s-%d' % (hashlib.md5(b''.join(bytes.fromhex(p['ETag']) for p in parts))
                          .hexdigest(), len(parts))
        attrs = {k: info[k] for k in ('ContentType', 'StorageClass', 'Meta')}
        commit(writable_path(bucket, key), tmp, dict(attrs, Key=key, ETag=etag,
               Size=sum(p['Size'] for p in parts), RestoreStarted=None))
        remove_upload(d)
        location = 'http://%s/%s/%s' % (self.headers.get('Host', '127.0.0.1'), bucket, quote(key))
        self.send_xml('CompleteMultipartUploadResult', x('Location', location)
                      + x('Bucket', bucket) + x('Key', key) + x('ETag', '"%s"' % etag))

    def abort_upload(self, bucket, key, q):
        remove_upload(get_upload(bucket, key, q)[0])
        self.send(204)


# (method, sub-resources in the query) -> handler
NONE, UPLOAD_ID = frozenset(), frozenset({'uploadId'})
BUCKET_ROUTES = {('GET', NONE): Handler.list_bucket,
                 ('GET', frozenset({'location'})): Handler.get_location,
                 ('GET', frozenset({'uploads'})): Handler.list_uploads}
OBJECT_ROUTES = {('PUT', NONE): Handler.put_object,
                 ('GET', NONE): Handler.get_object,
                 ('HEAD', NONE): Handler.get_object,
                 ('DELETE', NONE): Handler.delete,
                 ('POST', frozenset({'restore'})): Handler.restore,
                 ('POST', frozenset({'uploads'})): Handler.initiate_upload,
                 ('PUT', frozenset({'partNumber', 'uploadId'})): Handler.upload_part,
                 ('GET', UPLOAD_ID): Handler.list_parts,
                 ('POST', UPLOAD_ID): Handler.complete_upload,
                 ('DELETE', UPLOAD_ID): Handler.abort_upload}


class Server(ThreadingHTTPServer):
    daemon_threads = True
    block_on_close = False   # do not wait for open keep-alive connections when stopping
    request_queue_size = 64  # the client opens up to 20 connections at once


def main():
    global CFG
    p = argparse.ArgumentParser(description='Small stand-in for Amazon S3 (path-style URLs).')
    p.add_argument('--port', type=int, default=0, help='port on 127.0.0.1, 0 picks a free one')
    p.add_argument('--root', required=True, help='folder that holds the buckets')
    p.add_argument('--bucket', action='append', required=True, help='bucket name (repeatable)')
    p.add_argument('--access-key', required=True)
    p.add_argument('--secret-key', required=True)
    p.add_argument('--restore-seconds', type=float, default=2.0,
                   help='how long a Glacier restore takes (default 2)')
    CFG = p.parse_args()
    for b in CFG.bucket:
        if not re.fullmatch(r'[A-Za-z0-9][A-Za-z0-9._-]*', b):
            p.error('invalid bucket name: %r' % b)
    CFG.root = os.path.abspath(CFG.root)
    shutil.rmtree(os.path.join(CFG.root, '.tmp'), ignore_errors=True)  # leftovers of a past run
    for d in CFG.bucket + ['.tmp', '.uploads']:
        os.makedirs(os.path.join(CFG.root, d), exist_ok=True)
    server = Server(('127.0.0.1', CFG.port), Handler)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    print('listening on 127.0.0.1:%d' % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    except KeyboardInterrupt:
        pass
    finally:
        server.server_close()


if __name__ == '__main__':
    main()
