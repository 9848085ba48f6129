#!/usr/bin/env node
// Stand-in for Amazon S3: s3rver (npm package, see package.json), a local S3 server, with its own command line
// (`node stubs/s3rver/s3rver.js -d <folder> -a 127.0.0.1 -p <port> --configure-bucket <name> ...`).
// One thing is added: the AWS SDK sends PutObject bodies in aws-chunked encoding (signed chunks, then a
// trailing checksum), which S3 decodes before storing and s3rver 3.7.1 stores as they come. Here they are
// decoded first, and aws-chunked is dropped from the stored Content-Encoding, as S3 does.
'use strict';

const { Transform } = require('stream');
const FilesystemStore = require('s3rver/lib/stores/filesystem');

function decodeAwsChunked() {
  let buffer = Buffer.alloc(0);
  let left = 0; // bytes of the current chunk still to pass on
  let state = 'size'; // size line, data, CRLF after the data, trailers (ignored)
  return new Transform({
    transform(piece, encoding, callback) {
      buffer = Buffer.concat([buffer, piece]);
      for (;;) {
        if (state === 'data') {
          const n = Math.min(left, buffer.length);
          if (n === 0) break;
          this.push(buffer.subarray(0, n));
          buffer = buffer.subarray(n);
          if ((left -= n) === 0) state = 'crlf';
        } else if (state === 'crlf') {
          if (buffer.length < 2) break;
          buffer = buffer.subarray(2);
          state = 'size';
        } else if (state === 'size') {
          const end = buffer.indexOf('\r\n');
          if (end < 0) break;
          left = parseInt(buffer.subarray(0, end).toString().split(';')[0], 16);
          buffer = buffer.subarray(end + 2);
          state = left > 0 ? 'data' : 'trailers';
        } else {
          buffer = Buffer.alloc(0);
          break;
        }
      }
      callback();
    },
  });
}

const putObject = FilesystemStore.prototype.putObject;
FilesystemStore.prototype.putObject = function (object) {
  const encodings = (object.metadata['content-encoding'] || '').split(',').map(e => e.trim()).filter(Boolean);
  if (encodings.includes('aws-chunked') && !Buffer.isBuffer(object.content)) {
    object.content = object.content.pipe(decodeAwsChunked());
    const rest = encodings.filter(e => e !== 'aws-chunked');
    if (rest.length > 0) object.metadata['content-encoding'] = rest.join(',');
    else delete object.metadata['content-encoding'];
  }
  return putObject.call(this, object);
};

require('s3rver/bin/s3rver.js');
